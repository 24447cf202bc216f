/*
 * Runs the client side of a networked away-team game over one TCP connection to a host. It sends
 * local player actions to the server as packets and applies the server's packets to the shared
 * game state. StartClient opens the socket, and ConnectCallback finishes the connect, then blocks
 * until the handshake completes. ReceiveCallback then reads in a loop: each frame is a fixed-size
 * header followed by a payload whose length the header gives. The socket, receive state, retry
 * timer and handshake response are static, so only one client can exist at a time, and Destroy
 * must clear the socket before another is constructed; a rejected connect is retried on a
 * one-second countdown timer a limited number of times.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using Android.Content;
using Android.Util;

namespace ArtemisAway {
    /// <summary>
    /// Game actions such as selection, firing, scoring and comms are forwarded to the server
    /// through SendPacketToServer, while incoming packets reach ProcessIncomingPacket on a socket
    /// callback thread.
    /// </summary>
    public class AwayTeamClient : AwayTeamGame {
        public const string TAG = "AwayTeamClient";
        /// <summary>
        /// Receive buffer length; both the header and each payload are read into it from offset 0,
        /// so the payload overwrites the header once the header has been parsed.
        /// </summary>
        private const int BUFFER_SIZE = 256;
        /// <summary>
        /// Every frame starts with this many header bytes, which must all arrive before ParsePacket
        /// can learn the payload length.
        /// </summary>
        private const int HEADER_SIZE = 24;

        private static IPAddress ipAddress;
        private static IPEndPoint remoteEP;
        /// <summary>
        /// Non-null while a socket is open or connecting; the constructor refuses to run while it
        /// is set, and Destroy or a rejected connect sets it back to null.
        /// </summary>
        private static Socket client = null;
        /// <summary>
        /// Kept across reconnects so the local role stored in it survives; ConnectCallback reuses
        /// it and clears its partial-read fields.
        /// </summary>
        private static StateObject state = null;
        private static Timer retryTimer = null;
        /// <summary>
        /// Counts ticks of the retry countdown; reaching 8 triggers the reconnect.
        /// </summary>
        private static int retryCount = 0;
        /// <summary>
        /// Remaining reconnect attempts after a rejected connect; the post-decrement test in
        /// ConnectCallback allows three timers starting from 3, and Destroy zeroes it so no new
        /// timer is started.
        /// </summary>
        private static int retryAllowed = 3;
        /// <summary>
        /// Held unsignaled while ConnectCallback waits for the handshake; ReceiveCallback signals
        /// it after a non-welcome packet or on disconnect.
        /// </summary>
        private static ManualResetEvent receiveDone = new ManualResetEvent(false);
        /// <summary>
        /// Null from connect until the handshake sets it, so IsConnected reports false during the
        /// handshake; afterwards it holds the welcome text, a version warning or a disconnect
        /// message.
        /// </summary>
        private static string response = string.Empty;

        public AwayTeamClient(string ip_address, int port, Context context) : base(context) {
            // Only one client can exist because the connection fields are static; the address is
            // parsed here, but the socket is opened later by StartClient.
            if (client != null) {
                throw new ArgumentException("An AwayTeamClient already exists");
            }
            // IPAddress.Parse throws FormatException on malformed text before either static
            // endpoint field is assigned.
            ipAddress = IPAddress.Parse(ip_address);
            remoteEP = new IPEndPoint(ipAddress, port);
            // Each new client gets a fresh budget of three reconnect attempts, since Destroy
            // leaves it at zero.
            retryAllowed = 3;
        }

        public override bool EndGame() {
            bool ended = base.EndGame();
            // Marks the local player's hit points as NaN once the game ends, using the role stored
            // in the shared receive state.
            SetHitPoints(float.NaN, state.role);
            return ended;
        }

        /// <summary>
        /// Tears down in order: stop the retry countdown, forbid further retries, then shut down
        /// and close the socket; clearing client afterwards lets a new AwayTeamClient be
        /// constructed.
        /// </summary>
        public override void Destroy() {
            if (retryTimer != null) {
                retryTimer.Dispose();
                retryTimer = null;
                retryCount = 0;
            }
            // Zeroing this stops a connect failure already in flight from scheduling another
            // retry.
            retryAllowed = 0;
            if (client != null) {
                // Shutdown or Close may throw; the exception is only logged, so teardown still
                // reaches the null assignment and the toast.
                try {
                    client.Shutdown(SocketShutdown.Both);
                    client.Close();
                } catch (Exception e) {
                    Log.Debug(TAG, "Exception: " + e.Message);
                    Log.Verbose(TAG, e.StackTrace);
                }
            }
            client = null;
            Log.Info(TAG, "Client socket terminated");
            AwayTeamGame.MakeToast("Connection terminated");
        }

        /// <summary>
        /// Connected only when a socket exists, the socket reports a connection, and the handshake
        /// has produced a response.
        /// </summary>
        public override bool IsConnected() {
            if (client == null) {
                return false;
            }
            if (!client.Connected) {
                return false;
            }
            return response != null;
        }

        public override void SetSelected(AwayTeamObject obj, bool selected, RoleSelection.Select role) {
            base.SetSelected(obj, selected, role);
            SendPacketToServer(new ObjectSelectedPacket(obj, selected, role));
        }

        public override void SelectRole(int team, int role) {
            SendPacketToServer(new SetRolePacket(team, role));
        }

        /// <summary>
        /// The role is stored in the shared receive state when it exists, so later incoming
        /// power-cell, scenario and analysis packets are matched against it.
        /// </summary>
        public override void InitializeRole(int team, int role) {
            if (state != null) {
                state.role = role;
            }
            base.InitializeRole(team, role);
            SendPacketToServer(new ReadyPacket(team, role));
        }

        /// <summary>
        /// Packets are dropped without error while IsConnected is false, including during the
        /// handshake.
        /// </summary>
        public void SendPacketToServer(AwayTeamPacket packet) {
            if (IsConnected()) {
                Send(client, packet);
            }
        }

        /// <summary>
        /// Returns false in every case; before the game is over the quit button acts like the back
        /// button.
        /// </summary>
        protected override bool ProcessQuitButton(bool game_over) {
            if (!game_over) {
                AwayTeamGame.activity.OnBackPressed();
            }
            return false;
        }

        protected override string GetSimulationControlTitle() {
            return "CLIENT OPTIONS";
        }

        protected override string[] GetSimulationControlButtonsText() {
            return new string[] { "Back to Role Select", "How To Play" };
        }

        /// <summary>
        /// Scans non-cover objects each frame and returns whether any hostile enemy within short
        /// range is ready to fire; only enemies whose stun level is not negative take part, and the
        /// negated test also lets a NaN stun level through.
        /// </summary>
        public override bool Update(long fps, long startFrameTime, ref long lastHitTaken) {
            bool hitTaken = false;
            foreach (AwayTeamObject obj in GetMapEnumerable(NON_COVER_INDEX)) {
                EnemyObject enemy = obj as EnemyObject;
                if (enemy != null && !(enemy.GetStunLevel() < 0f) && enemy.IsHostile()) {
                    // A Kralien within 0.25 sets the grenade marker to -2, which
                    // UpdateEnemyGrenades reports on its next call without waiting for FIRE_RATE.
                    if (obj.Dist < 0.25 && obj.GetSubtype() == EnemyObject.KRALIEN) {
                        last_enemy_grenade = -2L;
                    }
                    if (obj.Dist < SHORT_RANGE && enemy.IsReadyToFire()) {
                        hitTaken = true;
                        // Only the first hitting frame's time is stored while lastHitTaken is -1;
                        // later hits leave that earlier value in place.
                        if (lastHitTaken == -1L) {
                            lastHitTaken = startFrameTime;
                        }
                    }
                    // A ready Skaraan within 10 starts a grenade timer only when none is pending
                    // (-1); a -2 marker set earlier in the same loop blocks it.
                    if (obj.Dist < 10d && last_enemy_grenade == -1L && !enemy.IsNative() && enemy.GetSubtype() == EnemyObject.SKARAAN && enemy.IsReadyToThrow()) {
                        last_enemy_grenade = startFrameTime;
                    }
                }
            }
            return hitTaken;
        }

        /// <summary>
        /// last_enemy_grenade holds -1 when no grenade is pending, -2 for an immediate grenade, or
        /// the frame time a throw started; a throw recorded at time t is reported on the first call
        /// where startFrameTime exceeds t plus FIRE_RATE, and each report resets the marker to -1.
        /// </summary>
        public override bool UpdateEnemyGrenades(long startFrameTime) {
            if (last_enemy_grenade == -2L) {
                last_enemy_grenade = -1L;
                return true;
            }
            if (last_enemy_grenade != -1L && startFrameTime - last_enemy_grenade > FIRE_RATE) {
                last_enemy_grenade = -1L;
                return true;
            }
            return false;
        }

        public override void SetRegenActive(bool active, int role) {
            base.SetRegenActive(active, role);
            // 101 reports medikit regeneration turning on and 100 turning off; ally regeneration
            // below always sends 101 with role 0.
            int type = active ? 101 : 100;
            SendPacketToServer(new MedikitUsedPacket(type, role, null));
        }

        public override void SetRegenAlly(EnemyObject enemy) {
            base.SetRegenAlly(enemy);
            if (enemy != null) {
                SendPacketToServer(new MedikitUsedPacket(101, 0, enemy));
            }
        }

        public override void BlasterFired(float damage, AwayTeamObject obj, int setting) {
            SendPacketToServer(new BlasterFiredPacket(damage, obj, setting));
        }

        /// <summary>
        /// Commands for another role go to the server; commands for the local role are applied
        /// directly to the local view and not sent.
        /// </summary>
        public override void PowerCellCommand(int command, int role) {
            if (role != state.role) {
                SendPacketToServer(new PowerCellPacket(command, role));
                return;
            }
            AwayTeamView view = GetPlayerView(role);
            if (view != null) {
                view.UpdatePowerCells(command);
            }
        }

        public override void UpdateScoreCommand(int category, int number) {
            SendPacketToServer(new UpdateScorePacket(category, number));
        }

        public override void PlayerGrenadeExplodes(int type, float targetX, float targetY, float targetDist) {
            SendPacketToServer(new GrenadeExplodesPacket(type, targetX, targetY, targetDist));
        }

        public override void MedikitUsed(int type, int role, EnemyObject enemy) {
            SendPacketToServer(new MedikitUsedPacket(type, role, enemy));
        }

        public override void ObjectScanned(AwayTeamObject obj) {
            SendPacketToServer(new ObjectScannedPacket(obj));
        }

        public override void SetObjectActive(AwayTeamObject obj, bool active) {
            SendPacketToServer(new ObjectActivePacket(obj, active));
        }

        /// <summary>
        /// Applies the message locally and then forwards it; incoming comms packets with types
        /// below 2 take the same local path.
        /// </summary>
        public override void CommsMessageSent(int type, int state) {
            ProcessCommsMessage(type, state);
            SendPacketToServer(new CommsMessagePacket(type, state));
        }

        /// <summary>
        /// Type 0 sets cover from the flag; type 1 handles resupply, where a flag of 0 first calls
        /// Resupply(false) on the local view before clearing the resupplied state. Other types do
        /// nothing here.
        /// </summary>
        private void ProcessCommsMessage(int type, int flag) {
            switch (type) {
            case 0:
                SetCover(flag == 1);
                break;
            case 1:
                if (flag == 0) {
                    AwayTeamView view = GetPlayerView(state.role);
                    if (view != null) {
                        view.Resupply(false);
                    }
                }
                SetResupplied(flag == 1);
                break;
            }
        }

        public override void CommsMessageSent(int type, EnemyObject target, AwayTeamObject destination) {
            ProcessCommsMessage(type, target, destination);
            SendPacketToServer(new CommsMessagePacket(type, target, destination));
        }

        /// <summary>
        /// Types 2 to 7 cast the target to EnemyObject, so the target must be an enemy: 2 ends
        /// hostility and refreshes the surrender display, 3 and 4 set taunt and bluff, 5 and 6 give
        /// a defend or attack order toward destination, and 7 clears the order.
        /// </summary>
        private void ProcessCommsMessage(int type, AwayTeamObject target, AwayTeamObject destination) {
            switch (type) {
            case 2:
                ((EnemyObject)target).SetHostile(false);
                AwayTeamView.UpdateSurrender();
                break;
            case 3:
                ((EnemyObject)target).SetTaunted();
                break;
            case 4:
                ((EnemyObject)target).SetBluffed();
                break;
            case 5:
                ((EnemyObject)target).SetCommsOrder(LeaderView.HAIL_ALLY_DEFEND);
                ((EnemyObject)target).SetCommsTarget(destination);
                break;
            case 6:
                ((EnemyObject)target).SetCommsOrder(LeaderView.HAIL_ALLY_ATTACK);
                ((EnemyObject)target).SetCommsTarget(destination);
                break;
            case 7:
                ((EnemyObject)target).SetCommsOrder(-1);
                break;
            }
        }

        /// <summary>
        /// Direct orders are applied to the target and sent without going through
        /// ProcessCommsMessage.
        /// </summary>
        public override void CommsMessageSent(int type, EnemyObject target, int direct_order) {
            target.SetCommsOrder(direct_order);
            SendPacketToServer(new CommsMessagePacket(type, target, direct_order));
        }

        /// <summary>
        /// Stores the analyzed hit points locally before telling the server.
        /// </summary>
        public override void ObjectAnalyzed(AwayTeamObject obj, float hit_points, Instruction instr) {
            obj.SetHitPoints(hit_points);
            SendPacketToServer(new ObjectAnalyzedPacket(obj, hit_points, instr));
        }

        public override void ObjectRepaired(AwayTeamObject obj, int current_instruction) {
            SendPacketToServer(new ObjectRepairedPacket(obj, current_instruction));
        }

        /// <summary>
        /// ICMP ping with a 5000 ms timeout; returns true only when a reply arrives, and Parse
        /// throws on malformed text.
        /// </summary>
        public static bool PingServer(string ip_address) {
            using (Ping ping = new Ping()) {
                return ping.Send(IPAddress.Parse(ip_address), 5000).Status == IPStatus.Success;
            }
        }

        /// <summary>
        /// Timer callback firing once per second: the first eight ticks show a countdown from 8 to
        /// 1, and the ninth disposes the timer and reconnects. Example: retryCount 0 shows 8 and
        /// becomes 1; at 7 it shows 1 and becomes 8; the next tick calls StartClient.
        /// </summary>
        private static void RetryConnection(object timerState) {
            // A tick that arrives after Destroy has nulled the timer does nothing.
            if (retryTimer != null) {
                if (retryCount < 8) {
                    AwayTeamGame.MakeToast("Retrying in: " + (8 - retryCount++).ToString());
                    return;
                }
                retryTimer.Dispose();
                retryTimer = null;
                StartClient();
                retryCount = 0;
            }
        }

        /// <summary>
        /// When Wi-Fi is available, a missing or dropped socket is reopened; when it is not, an
        /// existing socket is torn down.
        /// </summary>
        protected override void ConnectionChanged(string ipAddress) {
            if (IsWifiAvailable()) {
                if (client == null || !client.Connected) {
                    StartClient();
                }
            } else if (client != null) {
                Destroy();
            }
        }

        /// <summary>
        /// Creates a fresh socket each time and starts an asynchronous connect; any error here is
        /// only logged.
        /// </summary>
        private static void StartClient() {
            Log.Info(TAG, "Opening client socket...");
            try {
                client = new Socket(ipAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
                AwayTeamGame.MakeToast("Waiting for connection...");
                client.BeginConnect(remoteEP, new AsyncCallback(ConnectCallback), client);
            } catch (Exception e) {
                Log.Debug(TAG, "Exception: " + e.Message);
                Log.Verbose(TAG, e.StackTrace);
            }
        }

        private static void ConnectCallback(IAsyncResult ar) {
            // Reset before the handshake so WaitOne below blocks until ReceiveCallback signals,
            // and a null response keeps IsConnected false meanwhile.
            receiveDone.Reset();
            response = null;
            try {
                Socket socket = (Socket)ar.AsyncState;
                socket.EndConnect(ar);
                Log.Info(TAG, "Socket connected to.");
                AwayTeamGame.MakeToast("Connected to Host");
                // The state object survives reconnects; clearing bytesRead and packet drops any
                // partial frame left from the previous socket.
                if (state == null) {
                    state = new StateObject(BUFFER_SIZE, socket);
                } else {
                    state.workSocket = socket;
                    state.bytesRead = 0;
                    state.packet = null;
                }
                // Starts the receive loop with a header read, then blocks this callback thread
                // until the first non-welcome packet or a disconnect, and passes the response to
                // the game.
                socket.BeginReceive(state.buffer, 0, HEADER_SIZE, SocketFlags.None, new AsyncCallback(ReceiveCallback), state);
                receiveDone.WaitOne();
                Log.Info(TAG, "Response received : " + response);
                AwayTeamGame.GameConnected(response);
            } catch (ObjectDisposedException) {
            } catch (SocketException se) {
                Log.Info(TAG, "SocketException: " + se.Message);
                AwayTeamGame.MakeToast("Connection was rejected - " + se.Message);
                AwayTeamGame.GameConnected("SocketException: " + se.Message);
                // A retry is scheduled only when none is pending and the budget allows: with
                // retryAllowed at 3 the test passes for 3, 2 and 1 and fails at 0, giving three
                // retries. The timer first fires after 1000 ms and repeats every 1000 ms.
                if (retryTimer == null) {
                    if (retryAllowed-- > 0) {
                        retryTimer = new Timer(new TimerCallback(RetryConnection), null, 1000, 1000);
                    }
                }
                ((Socket)ar.AsyncState).Close();
                client = null;
            } catch (Exception e) {
                Log.Debug(TAG, "Exception: " + e.Message);
                Log.Verbose(TAG, e.StackTrace);
            }
        }

        /// <summary>
        /// Reassembles one frame at a time: a HEADER_SIZE read, then a payload read of the length
        /// the header gives, each continued with further receives until complete, while
        /// so.bytesRead holds the bytes already in the buffer for the current part. Example: if a
        /// header read returns 10 bytes, the next receive asks for 14 bytes at offset 10, and on
        /// the following call the total of 24 allows parsing.
        /// </summary>
        private static void ReceiveCallback(IAsyncResult ar) {
            bool disconnect = false;
            StateObject so = (StateObject)ar.AsyncState;
            Socket socket = so.workSocket;
            try {
                int bytesRead = socket.EndReceive(ar);
                bytesRead += so.bytesRead;
                // A receive of zero bytes leaves the total unchanged, which is treated as the
                // server closing the connection.
                if (bytesRead > so.bytesRead) {
                    if (so.packet == null) {
                        if (bytesRead < HEADER_SIZE) {
                            so.bytesRead = bytesRead;
                            socket.BeginReceive(so.buffer, bytesRead, HEADER_SIZE - bytesRead, SocketFlags.None, new AsyncCallback(ReceiveCallback), so);
                            return;
                        }
                        // A null result means the header was not recognised, and the connection is
                        // closed.
                        so.packet = AwayTeamPacket.ParsePacket(so.buffer);
                        if (so.packet == null) {
                            AwayTeamGame.MakeToast("Connection terminated from server side");
                            disconnect = true;
                        } else {
                            so.bytesRead = 0;
                            // The payload is read from offset 0, overwriting the parsed header.
                            socket.BeginReceive(so.buffer, 0, so.packet.GetPayloadLength(), SocketFlags.None, new AsyncCallback(ReceiveCallback), so);
                        }
                    } else {
                        if (bytesRead < so.packet.GetPayloadLength()) {
                            so.bytesRead = bytesRead;
                            socket.BeginReceive(so.buffer, bytesRead, so.packet.GetPayloadLength() - bytesRead, SocketFlags.None, new AsyncCallback(ReceiveCallback), so);
                            return;
                        }
                        so.packet.ParsePayload(so.buffer);
                        if (!(so.packet is GameObjectPacket)) {
                            Log.Verbose(TAG, "Packet complete: Read " + (so.packet.GetPayloadLength() + HEADER_SIZE).ToString() + " bytes from socket.");
                            Log.Debug(TAG, "Packet: " + so.packet?.ToString());
                        }
                        // GetGame is cast to AwayTeamClient, so this handler requires the current
                        // game to be this client.
                        ProcessIncomingPacket(so, (AwayTeamClient)AwayTeamGame.GetGame());
                        // The welcome packet only records its message; the handshake wait ends
                        // with the next complete packet, which may replace response with a version
                        // warning.
                        if (!(so.packet is WelcomePacket)) {
                            receiveDone.Set();
                        }
                        // Clearing packet and bytesRead returns the loop to header reading for the
                        // next frame.
                        so.packet = null;
                        so.bytesRead = 0;
                        socket.BeginReceive(so.buffer, 0, HEADER_SIZE, SocketFlags.None, new AsyncCallback(ReceiveCallback), so);
                    }
                } else {
                    Log.Info(TAG, "Empty response packet received - shutting down");
                    AwayTeamGame.MakeToast("Server error - empty packet (terminated)");
                    disconnect = true;
                }
            } catch (ObjectDisposedException) {
                disconnect = true;
            } catch (Exception e) {
                Log.Debug(TAG, "Exception: " + e.Message);
                Log.Verbose(TAG, e.StackTrace);
                disconnect = true;
            } finally {
                // On any disconnect the socket is shut down and closed, the game is told why, and
                // a pending handshake is released.
                if (disconnect) {
                    try {
                        so.workSocket.Shutdown(SocketShutdown.Both);
                        so.workSocket.Close();
                        AwayTeamGame.GameConnected("Server disconnected");
                    } catch (Exception e) {
                        Log.Debug(TAG, "Shutdown Exception: " + e.Message);
                        Log.Verbose(TAG, e.StackTrace);
                        AwayTeamGame.GameConnected("SocketException: " + e.Message);
                    }
                    // a handshake still waiting for the server's response ends with the connection
                    response = "Server disconnected";
                    receiveDone.Set();
                }
            }
        }

        /// <summary>
        /// Sends asynchronously, so the debug line may be logged before the data leaves; completion
        /// and errors are handled only in SendCallback.
        /// </summary>
        private static void Send(Socket client, AwayTeamPacket packet) {
            byte[] data = packet.ToByteArray();
            client.BeginSend(data, 0, data.Length, SocketFlags.None, new AsyncCallback(SendCallback), client);
            Log.Debug(TAG, "Sending packet " + packet.ToString() + " to server.");
        }

        /// <summary>
        /// Send failures are only logged; the connection stays open and nothing is resent.
        /// </summary>
        private static void SendCallback(IAsyncResult ar) {
            try {
                int bytesSent = ((Socket)ar.AsyncState).EndSend(ar);
                Log.Verbose(TAG, "Sent " + bytesSent.ToString() + " bytes to server.");
            } catch (Exception e) {
                Log.Debug(TAG, "Exception: " + e.Message);
                Log.Verbose(TAG, e.StackTrace);
            }
        }

        /// <summary>
        /// Runs on the receive callback thread and dispatches on packet type, updating the static
        /// response or the game's state and views.
        /// </summary>
        private static void ProcessIncomingPacket(StateObject state, AwayTeamClient game) {
            AwayTeamPacket packet = state.packet;
            switch (packet.GetPacketType()) {
            case AwayTeamPacket.WELCOME_PACKET:
                response = ((WelcomePacket)packet).GetMessage();
                break;
            case AwayTeamPacket.VERSION_PACKET:
                if (!((VersionPacket)packet).Matches(AwayTeamGame.GetVersion())) {
                    response = "Version Mismatch - Simulation may not work properly";
                }
                break;
            case AwayTeamPacket.ROLE_STATUS_PACKET: {
                byte[] status = ((RoleStatusPacket)packet).GetStatus();
                // Status codes for five roles: 1 marks an available role taken, 2 leaves it
                // unchanged, and any other value frees a taken role.
                for (int role = 0; role < 5; role++) {
                    if (status[role] == 1) {
                        if (game.IsRoleAvailable(role)) {
                            game.SetRoleTaken(role);
                        }
                    } else if (status[role] != 2 && !game.IsRoleAvailable(role)) {
                        game.SetRoleAvailable(role);
                    }
                }
                AwayTeamGame.GameUpdated();
                break;
            }
            case AwayTeamPacket.PAUSE_PACKET:
                game.SetPausedImpl(((PausePacket)packet).IsPaused());
                break;
            case AwayTeamPacket.GAME_OBJECT_PACKET: {
                GameObjectPacket objectPacket = (GameObjectPacket)packet;
                int index = objectPacket.GetIndex();
                // The map grows to fit the index, padded with nulls; an existing object is updated
                // in place and an empty slot is filled. Example: with 3 entries and index 5, nulls
                // go at 3 and 4 and the new object at 5.
                if (game.map.Count > index) {
                    AwayTeamObject existing = game.map[index];
                    if (existing != null) {
                        objectPacket.IsDestroyed(existing);
                        objectPacket.UpdatePacket(existing);
                    } else {
                        game.map[index] = objectPacket.ParsePacket(index);
                    }
                } else {
                    AwayTeamObject created = objectPacket.ParsePacket(index);
                    while (game.map.Count < index) {
                        game.map.Add(null);
                    }
                    game.map.Add(created);
                }
                break;
            }
            case AwayTeamPacket.PLAYER_STATS_PACKET: {
                PlayerStatsPacket statsPacket = (PlayerStatsPacket)packet;
                // Hit points and stun levels are copied for all five roles.
                for (int role = 0; role < 5; role++) {
                    game.SetHitPoints(statsPacket.GetHitPoints(role), role);
                    game.SetStunLevel(statsPacket.GetStunLevel(role), role);
                }
                break;
            }
            case AwayTeamPacket.GAME_OVER_PACKET: {
                int reason = ((GameOverPacket)packet).GetReason();
                int elapsed = ((GameOverPacket)packet).GetElapsedTime();
                game.SetGameOver(reason, elapsed, state.role);
                break;
            }
            case AwayTeamPacket.SCENARIO_PACKET: {
                // Scenario updates are skipped when the local role has no view.
                AwayTeamView view = game.GetPlayerView(state.role);
                if (view == null) {
                    break;
                }
                ScenarioPacket scenarioPacket = (ScenarioPacket)packet;
                int category = scenarioPacket.GetCategory();
                int scenario = scenarioPacket.GetScenario();
                int movement = scenarioPacket.GetMovement();
                int shipRace = scenarioPacket.GetShipRace();
                int numEnemies = scenarioPacket.GetNumEnemies();
                int numAllies = scenarioPacket.GetNumAllies();
                int elapsed = scenarioPacket.GetElapsedTime();
                AwayTeamGame.scenario = AwayTeamScenario.Create(category, scenario, movement, shipRace);
                view.UpdateScenario(AwayTeamGame.scenario);
                AwayTeamView.InitScore(numEnemies, numAllies, elapsed);
                break;
            }
            case AwayTeamPacket.POWER_CELL_PACKET: {
                int command = ((PowerCellPacket)packet).GetCommand();
                int role = ((PowerCellPacket)packet).GetRole();
                // Only commands addressed to the local role change the view.
                if (role != state.role) {
                    break;
                }
                AwayTeamView view = game.GetPlayerView(role);
                if (view != null) {
                    view.UpdatePowerCells(command);
                }
                break;
            }
            case AwayTeamPacket.UPDATE_SCORE_PACKET: {
                int category = ((UpdateScorePacket)packet).GetCategory();
                int number = ((UpdateScorePacket)packet).GetNumber();
                AwayTeamView.UpdateScore(category, number);
                break;
            }
            case AwayTeamPacket.OBJECT_ACTIVE_PACKET: {
                int index = ((ObjectActivePacket)packet).GetObjectIndex();
                bool active = ((ObjectActivePacket)packet).IsActive();
                // The index is used directly, so it must lie inside the map; objects that are not
                // consoles are ignored.
                ConsoleObject console = game.map[index] as ConsoleObject;
                if (console != null) {
                    console.SetActive(active);
                }
                break;
            }
            case AwayTeamPacket.COMMS_MESSAGE_PACKET: {
                CommsMessagePacket commsPacket = (CommsMessagePacket)packet;
                int commsType = commsPacket.GetCommsType();
                // Types 0 and 1 carry a state flag instead of object indexes; only types 5 and 6
                // carry a destination index.
                if (commsType < 2) {
                    game.ProcessCommsMessage(commsType, commsPacket.GetState());
                    break;
                }
                AwayTeamObject target = game.map[commsPacket.GetTargetIndex()];
                AwayTeamObject destination = null;
                if (commsType == 5 || commsType == 6) {
                    destination = game.map[commsPacket.GetDestinationIndex()];
                }
                game.ProcessCommsMessage(commsType, target, destination);
                break;
            }
            case AwayTeamPacket.OBJECT_ANALYZED_PACKET: {
                ObjectAnalyzedPacket analyzedPacket = (ObjectAnalyzedPacket)packet;
                int index = analyzedPacket.GetObjectIndex();
                float hitPoints = analyzedPacket.GetHitPoints();
                // Hit points are set on any object, but instructions are only added to repairable
                // ones, and only a technician view rechecks repair status.
                game.map[index].SetHitPoints(hitPoints);
                IRepairable repairable = game.map[index] as IRepairable;
                if (repairable == null) {
                    break;
                }
                repairable.AddInstruction(analyzedPacket.GetInstructionArray());
                if (state.role != TECHNICIAN) {
                    break;
                }
                TechnicianView technician = (TechnicianView)game.GetPlayerView(state.role);
                if (technician != null) {
                    technician.CheckForRepaired(repairable);
                }
                break;
            }
            case AwayTeamPacket.OBJECT_REPAIRED_PACKET: {
                int index = ((ObjectRepairedPacket)packet).GetObjectIndex();
                int currentInstruction = ((ObjectRepairedPacket)packet).GetCurrentInstruction();
                IRepairable repairable = game.map[index] as IRepairable;
                if (repairable != null) {
                    // A current instruction of -1 signals that the repair is finished.
                    if (currentInstruction == -1) {
                        repairable.RepairComplete();
                    } else {
                        repairable.SetCurrentInstruction(currentInstruction);
                    }
                }
                break;
            }
            }
        }
    }
}
