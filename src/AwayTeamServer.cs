/*
 * Hosts the networked game. A static listener thread accepts TCP clients and greets each one with
 * welcome, version and role-status packets. Asynchronous receive callbacks for each client rebuild
 * header-then-payload packets and dispatch them into the shared game state. The host's own loop
 * calls Update every frame to advance stun, healing, enemy movement, attacks and console damage,
 * and pushes map data to clients holding a taken role no more often than every 250 ms. The
 * listener socket, thread, accept event and client list are static and shared across threads, and
 * every loop over or change to the client list runs under a lock on it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Android.Util;
using System.Net;
using System.Net.Sockets;
using Android.Content;

namespace ArtemisAway
{
    public class AwayTeamServer : AwayTeamGame
    {
        public const string TAG = "AwayTeamServer";
        /// <summary>
        /// Size of each client's receive buffer. Headers and payloads are both read into it
        /// starting at offset 0, so a header or a payload must each fit in these bytes.
        /// </summary>
        private const int BUFFER_SIZE = 512;
        /// <summary>
        /// Backlog passed to Listen: the length of the queue of not-yet-accepted connections. It
        /// does not cap how many clients end up in clientSockets.
        /// </summary>
        private const int MAX_CONNECTIONS = 30;
        /// <summary>
        /// Thread running StartListening. The constructor refuses to build a new server while this
        /// is set, and ConnectionChanged starts a listener only while it is null.
        /// </summary>
        private static Thread serverThread = null;
        /// <summary>
        /// Listening socket. StartListening creates it, and its finally block closes it and sets it
        /// back to null, which is what IsListening reports.
        /// </summary>
        private static Socket serverSocket = null;
        /// <summary>
        /// One StateObject per connected client. The accept and receive callbacks add and remove
        /// entries on thread-pool threads while the game thread iterates, which is why every loop
        /// over the list locks on it.
        /// </summary>
        private static List<StateObject> clientSockets = new List<StateObject>();
        /// <summary>
        /// Reset before each BeginAccept and set in AcceptCallback's finally block, so the listener
        /// wakes after every accept attempt, whether it succeeded or failed.
        /// </summary>
        public static ManualResetEvent acceptDone = new ManualResetEvent(false);
        /// <summary>
        /// Hands a newly accepted client from AcceptCallback to the listener loop. It is cleared
        /// before each accept, so a null value after the wake-up means the accept failed.
        /// </summary>
        private static StateObject acceptedClient = null;
        private string ipAddress = null;
        private const string WELCOME_MESSAGE = "You have connected to Jordan Vale's Artemis Away Team Simulator.";
        /// <summary>
        /// Role index the host itself plays, or -1 when the host has none. Routing in
        /// PowerCellCommand, ObjectAnalyzed and the packet handlers compares against it.
        /// </summary>
        private int hostRole = -1;
        /// <summary>
        /// Tick count of the last map broadcast in Update. The value -1 forces the first broadcast
        /// to go out immediately.
        /// </summary>
        private long last_game_update = -1L;

        /// <summary>
        /// Only one server may exist at a time, because the socket, thread and client list are
        /// static. The guard tests the thread field, so construction succeeds again once Destroy
        /// has cleared it, or if no listener was ever started.
        /// </summary>
        public AwayTeamServer(Context context) : base(context)
        {
            if (serverThread != null)
            {
                throw new System.ArgumentException("An AwayTeamServer already exists");
            }
            // Scenario setup receives this server, so scenario code can reach it, for example
            // through AddObjectToMap.
            AwayTeamScenario.Initialize(context, this);
        }

        public string GetIpAddress()
        {
            return ipAddress;
        }

        public int GetPort()
        {
            // Both this value and StartListening's bind use the same shared port constant, so the
            // number shown to players matches the one clients must connect to.
            return SERVER_SOCKET_PORT;
        }

        /// <summary>
        /// Once a local view is registered, it gets the current scenario directly, and every
        /// role-holding client gets the scenario plus score and the full set of non-zero score
        /// counters.
        /// </summary>
        public override void SetPlayerView(int role, AwayTeamView player)
        {
            base.SetPlayerView(role, player);

            player.UpdateScenario(scenario);
            SendPacketToAllClients(new ScenarioPacket(scenario, score));
            TransmitScoreData();
        }

        public override void Destroy()
        {
            // Teardown runs only while a listener thread exists. A second Destroy call, or one
            // made before any listener started, does nothing.
            if (serverThread != null)
            {
                try
                {
                    serverThread.Interrupt();   // Thread.Abort throws on .NET: Interrupt stops the thread at its wait
                    // Join waits until StartListening has left its loop, closed the server socket
                    // and cleared it. Closing that socket is what makes the pending BeginAccept
                    // complete.
                    serverThread.Join();
                    acceptDone.WaitOne(1000);   // the cancelled accept reports before a new server waits on it
                    // Clearing the thread field lets a new server be constructed, and lets
                    // ConnectionChanged start a fresh listener.
                    serverThread = null;
                    lock (clientSockets)
                    {
                        for (int i = 0; i < clientSockets.Count; i++)
                        {
                            // Shut down each client socket.
                            try
                            {
                                // Each client socket is shut down and then closed even if the
                                // shutdown throws. The socket exception is only logged so the
                                // remaining clients are still handled.
                                clientSockets[i].workSocket.Shutdown(SocketShutdown.Both);
                            }
                            catch (SocketException e)
                            {
                                Log.Debug(TAG, "Shutdown Exception: " + e.Message);
                            }
                            clientSockets[i].workSocket.Close();
                        }
                        // After the list is cleared, receive callbacks still pending on the closed
                        // sockets end in ObjectDisposedException. Their Remove then returns false,
                        // so they do not shut down or close the socket a second time.
                        clientSockets.Clear();
                    }
                }
                catch (Exception e)
                {
                    // An exception here, for example from Join, skips the remaining steps.
                    // serverThread then stays set, and the constructor will keep refusing new
                    // servers.
                    Log.Debug(TAG, "Exception: " + e.Message);
                    Log.Verbose(TAG, e.StackTrace);
                }
            }
        }

        public bool IsListening()
        {
            // True from the moment StartListening creates the socket until its finally block
            // clears it. That includes the short window before Bind and Listen have succeeded.
            return serverSocket != null;
        }

        public override void SetPaused(bool paused)
        {
            // The first control button toggles, so its label always names the action that undoes
            // the current state.
            if (paused)
            {
                buttons_text[0] = "Resume Simulation";
            }
            else
            {
                buttons_text[0] = "Pause Simulation";
            }
            SetPausedImpl(paused);

            // Clients receive the new pause state before the score records it. The score gets the
            // current millisecond tick count, presumably so it can account for paused time.
            SendPacketToAllClients(new PausePacket(paused));
            score.SetPaused(paused, Environment.TickCount);
        }

        public override bool IsElimination()
        {
            // Both queries delegate to the scenario, so they require GenerateScenario to have run
            // first.
            return scenario.IsElimination();
        }

        public override bool IsScenarioComplete()
        {
            return scenario.IsScenarioComplete(score);
        }

        public override void SetGameOver(int reason, int elapsed_time, int role)
        {
            // The base class records the game-over state first. Then every role holder gets a
            // non-initializing map update, and only after that is the game-over packet queued, so
            // clients have the final positions before they see the result.
            base.SetGameOver(reason, elapsed_time, role);

            // Send the final map state to the clients
            lock (clientSockets)
            {
                for (int i = 0; i < clientSockets.Count; i++)
                {
                    if (IsRoleTaken(clientSockets[i].role))
                    {
                        TransmitMapData(clientSockets[i], false);
                    }
                }
            }
            SendPacketToAllClients(new GameOverPacket(reason, elapsed_time));
        }

        public override bool EndGame()
        {
            // Returns whatever the base class returns. The server adds no behaviour of its own at
            // this point.
            if (base.EndGame())
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public int GetHostRole()
        {
            return hostRole;
        }

        /// <summary>
        /// Host role change. The old role is freed before the new one is tested, so re-selecting
        /// the same role succeeds: holding 2 and choosing 2 frees 2, finds it available and takes
        /// it again. Choosing -1 or a taken role leaves the host with no role.
        /// </summary>
        public override void SelectRole(int team, int role)
        {
            // Release the current role first.
            if (hostRole != -1)
            {
                SetRoleAvailable(hostRole);
            }
            // Set new role if allowed.
            if (role > -1 && IsRoleAvailable(role))
            {
                SetRoleTaken(role);
                hostRole = role;
            }
            else
            {
                hostRole = -1;
            }
            // Snapshot of all five role slots after the change, using 0 for free and 1 for taken.
            // Clients use it to update their role pickers.
            byte[] status = new byte[5];
            // Load the array with the roles to be displayed
            for (int i = 0; i < 5; i++)
            {
                if (IsRoleAvailable(i))
                {
                    status[i] = 0;
                }
                else
                {
                    status[i] = 1;
                }
            }
            // Send the new role status to the clients
            lock (clientSockets)
            {
                for (int i = 0; i < clientSockets.Count; i++)
                {
                    // Every client gets the same snapshot, but each packet carries that client's
                    // own role so it can mark its own slot. Clients without a role are included
                    // too.
                    Send(clientSockets[i].workSocket, new RoleStatusPacket(0, status, clientSockets[i].role));
                }
            }
        }
        public int GetClientCount()
        {
            // Count used by the host screen to loop over GetClientInfo. Because clients can leave
            // between the two calls, GetClientInfo guards the index.
            return clientSockets.Count;
        }

        /// <summary>
        /// Builds one row of the host's client list. A client numbered 3 with no role whose socket
        /// is still connected gives "#3     No Role     Connected". Any role of 0 or more is used
        /// to index role_names, so the array must cover every role index.
        /// </summary>
        public string GetClientInfo(int index, string[] role_names)
        {
            lock (clientSockets)
            {
                if (index >= clientSockets.Count)
                {
                    return "";   // the client left since it was counted
                }
                string str = "No Role";
                int role = clientSockets[index].role;
                // Connected reflects the socket's state as of its last operation. A client that
                // vanished without closing shows "Lost Connection" only after a send or receive
                // has failed.
                bool connected = clientSockets[index].workSocket.Connected;
                if (role >= 0)
                {
                    str = role_names[role];
                }
                if (connected)
                {
                    str = "#" + clientSockets[index].clientNumber + "     " + str + "     Connected";
                }
                else
                {
                    str = "#" + clientSockets[index].clientNumber + "     " + str + "     Lost Connection";
                }
                return str;
            }
        }

        /// <summary>
        /// Delivers to every client whose stored role matches. Roles are handed out one per client
        /// through SetRoleTaken, so for a real role this normally reaches at most one socket.
        /// </summary>
        public void SendPacketToClient(int role, AwayTeamPacket packet)
        {
            lock (clientSockets)
            {
                for (int i = 0; i < clientSockets.Count;  i++)
                {
                    if (clientSockets[i].role == role)
                    {
                        Send(clientSockets[i].workSocket, packet);
                    }
                }
            }
        }

        /// <summary>
        /// Broadcast limited to clients whose role IsRoleTaken reports as taken. Clients still in
        /// the role picker get only role-status packets and the direct packets sent from
        /// StartListening and ProcessIncomingPacket.
        /// </summary>
        public void SendPacketToAllClients(AwayTeamPacket packet)
        {
            lock (clientSockets)
            {
                for (int i = 0; i < clientSockets.Count; i++)
                {
                    if (IsRoleTaken(clientSockets[i].role))
                    {
                        Send(clientSockets[i].workSocket, packet);
                    }
                }
            }
        }

        /// <summary>
        /// Appends NON_COVER_INDEX cover objects. Update and the enemy loops enumerate from
        /// NON_COVER_INDEX, so this must run on an empty map before anything else is added, or
        /// non-cover objects would fall below that index.
        /// </summary>
        public void GenerateMap(int difficulty, bool shipboard)
        {
            SetDifficulty(difficulty);
            for (int i = 0; i < NON_COVER_INDEX; i++)
            {
                map.Add(CoverObject.Create(shipboard));
            }
        }

        /// <summary>
        /// Creating the scenario can add objects to the map. Clients already holding a role
        /// therefore receive the whole map again with initialize set, which sends every object,
        /// including undamaged cover.
        /// </summary>
        public void GenerateScenario(string scenario_str, int ship_race)
        {
            scenario = AwayTeamScenario.Create(scenario_str, ship_race);
            // Notify all Clients and provide them with the new map
            lock (clientSockets)
            {
                for (int i = 0; i < clientSockets.Count; i++)
                {
                    if (IsRoleTaken(clientSockets[i].role))
                    {
                        TransmitMapData(clientSockets[i], true);
                    }
                }
            }
        }

        internal void AddObjectToMap(AwayTeamObject obj)
        {
            // Objects are identified to clients by their position in this list, both in
            // GameObjectPacket and in incoming indexes. Objects must only be appended, never
            // removed or reordered, while clients are connected.
            map.Add(obj);
        }

        protected override bool ProcessQuitButton(bool game_over)
        {
            // The server always lets the quit button proceed, whether or not the game is over.
            return true;
        }

        protected override string GetSimulationControlTitle()
        {
            return "SERVER OPTIONS";
        }

        protected override string[] GetSimulationControlButtonsText()
        {
            return new string[] { "Resume Simulation", "End Simulation", "How To Play" };
        }

        /// <summary>
        /// Runs once per frame on the host. Every rate is a per-second amount divided by fps, so an
        /// fps of 0 is rejected before any division. Returns true when an enemy fired or attacked
        /// close enough to count as combat.
        /// </summary>
        public override bool Update(long fps, long startFrameTime, ref long lastHitTaken)
        {
            if (fps == 0)
                return false;

            bool combat = false;
            // Update stunned levels for each player based
            for (int i = 0; i < 5; i++)
            {
                // Only living roles recover. Stun climbs back towards 100 at STUN_RECOVERY per
                // second and is capped at 100.
                if (IsRoleAlive(i))
                {
                    // react to stun damage
                    if (GetStunLevel(i) < 100)
                    {
                        float stun = GetStunLevel(i) + STUN_RECOVERY / fps;
                        if (stun > 100)
                            stun = 100;
                        SetStunLevel(stun, i);
                    }
                    // Regenerate Health
                    if (IsRegenActive(i))
                    {
                        // With regen active, health regenerates quickly.
                        if (GetHitPoints(i) < 100)
                        {
                            // While regeneration is active, health rises by DOCTOR_HEAL per second
                            // up to 100, whatever the current level.
                            float hp = GetHitPoints(i) + DOCTOR_HEAL / fps;
                            if (hp > 100)
                                hp = 100;
                            SetHitPoints(hp, i);
                        }
                    }
                    else if (GetHitPoints(i) < 50 && GetHitPoints(i) >= 25)
                    {
                        // With regen not active, health regenerates slowly until 50%, then stops.
                        float hp = GetHitPoints(i) + 0.2f / fps;
                        // Without regeneration, health between 25 and 50 gains 0.2 points per
                        // second. At 20 fps that is 0.01 per frame, so climbing from 25 to 50
                        // takes 125 seconds, after which it stops.
                        if (hp > 100)
                            hp = 100;
                        SetHitPoints(hp, i);
                    }
                    else if (GetHitPoints(i) < 25)
                    {
                        // Without a healer, at 25% health characters recover slowly
                        float hp = GetHitPoints(i) + 1f / fps;
                        // Below 25 the gain is 1 point per second. Health at 10 reaches 25 in
                        // about 15 seconds and then drops into the slower band above.
                        if (hp > 100)
                            hp = 100;
                        SetHitPoints(hp, i);
                    }
                }
            }
            // A boosted ally is healed at DOCTOR_HEAL per second. Once it is destroyed the
            // reference is cleared so the boost ends with it.
            if (GetRegenAlly() != null)
            {
                // Regenerate the ally.
                if (GetRegenAlly().IsDestroyed())
                {
                    SetRegenAlly(null);
                }
                else
                {
                    float hp = GetRegenAlly().GetHitPoints() + DOCTOR_HEAL / fps;
                    if (hp > 100)
                        hp = 100;
                    GetRegenAlly().SetHitPoints(hp);
                }
            }

            // enemy unit logic
            foreach (AwayTeamObject obj in GetMapEnumerable(NON_COVER_INDEX))
            {
                // Objects from NON_COVER_INDEX onward are either enemies or other objects. Only
                // consoles among the others take overheating damage, handled in the else branch.
                if (obj is EnemyObject enemy)
                {
                    // automatically scan anything within 10m, unit scanner also has a chance
                    if (obj.Dist < 10 && obj.GetScanLevel() == 0)
                    {
                        // Auto-scan raises only an unscanned object from level 0 to 1. Higher
                        // levels come only through ObjectScanned.
                        obj.SetScanLevel(1);
                    }
                    // Low stun recovers quickly, high stun recovers slowly
                    if (enemy.GetStunLevel() < 100)
                    {
                        // Enemy stun recovers at the same STUN_RECOVERY rate and cap as the
                        // players' stun.
                        float stun = enemy.GetStunLevel() + STUN_RECOVERY / fps;
                        if (stun > 100)
                            stun = 100;
                        enemy.SetStunLevel(stun);
                    }
                    // Healing enemy logic
                    if (enemy.IsTeamHealer() && enemy.GetHitPoints() < 100)
                    {
                        // heal in proportion to the current stun level
                        float healRate = 5 * enemy.GetStunLevel() / 100f;
                        // Healers regenerate in proportion to their stun level. At stun 50 the
                        // rate is 2.5 points per second, so 0.1 per frame at 25 fps. At stun 0
                        // they do not heal at all.
                        float hp = enemy.GetHitPoints() + healRate / fps;
                        if (hp > 100)
                            hp = 100;
                        enemy.SetHitPoints(hp);
                    }
                    // move the enemy unless they are overstunned
                    if (enemy.GetStunLevel() >= 0)
                    {
                        // Step length scales with stun as well. At stun 50 and 25 fps an enemy
                        // covers ENEMY_SPEED*50/2500, half its full per-frame speed. Stun below 0
                        // counts as overstunned and skips all movement and attacks, and blaster or
                        // stun-grenade hits can push it there.
                        float distance = ENEMY_SPEED * enemy.GetStunLevel() / (fps * 100);
                        ConsoleObject console = null;
                        // Only the last six map entries are checked for a console blocking this
                        // enemy. The first one found is engaged instead of moving.
                        for (int i = map.Count - 6; i < map.Count; i++)
                        {
                            if (map[i] is ConsoleObject c && c.IsObstacleToEnemy(enemy))
                            {
                                console = c;
                                break;
                            }
                        }
                        if (console != null)
                        {
                            // enemy engages console
                            if (enemy.IsSuicideBomber())
                            {
                                // cause explosive damage
                                float consoleHP = console.GetHitPoints() - 80;
                                // Console health never goes below 1. The first time it would reach
                                // that floor, MarkDestroyed is called, and the score is counted
                                // only when MarkDestroyed returns true. Example: 60 HP minus the
                                // bomber's 80 gives -20, which is clamped to 1.
                                if (consoleHP <= 1)
                                {
                                    consoleHP = 1;
                                    if (console.MarkDestroyed())
                                    {
                                        // Record this for points
                                        score.ConsoleDestroyed();
                                        UpdateScoreCommand(11, score.GetConsolesDestroyed());
                                    }
                                }
                                console.SetHitPoints(consoleHP);
                                // The value -2 tells UpdateEnemyGrenades to reset to idle and
                                // report an event on its next call. The bomber's health is then
                                // set to 0.
                                last_enemy_grenade = -2;
                                enemy.SetHitPoints(0);
                            }
                            else
                            {
                                // attack damage
                                if (enemy.IsHostile() && enemy.IsReadyToFire())
                                {
                                    // Regular attacks on a console deal half the damage they would
                                    // deal to a player at the current difficulty.
                                    float consoleHP = console.GetHitPoints() - enemy.GetPlayerDamage(GetDifficulty()) / 2;
                                    if (consoleHP <= 1)
                                    {
                                        consoleHP = 1;
                                        if (console.MarkDestroyed())
                                        {
                                            // Record this for points
                                            score.ConsoleDestroyed();
                                            UpdateScoreCommand(11, score.GetConsolesDestroyed());
                                        }
                                    }
                                    console.SetHitPoints(consoleHP);
                                    if (enemy.Dist < LONG_RANGE)
                                    {
                                        combat = true;
                                    }
                                }
                                // enemy EMP grenade
                                if (last_enemy_grenade == -1 && enemy.IsEMPGrenade(true) && enemy.IsReadyToThrow())
                                {
                                    last_enemy_grenade = -2;
                                    //EMP grenade does 100% damage only if the player is nearby
                                    if (enemy.Dist < 10)
                                    {
                                        // Within 10 m the -2 marker is replaced by this frame's
                                        // time, which delays the power-cell drain until FIRE_RATE
                                        // has passed in UpdateEnemyGrenades. Farther away, only
                                        // the immediate console damage and the -2 notice happen.
                                        last_enemy_grenade = startFrameTime;
                                        last_enemy_grenade_emp = true;
                                    }
                                    // EMP grenades always do some damage however
                                    float consoleHP = console.GetHitPoints() - 80;
                                    if (consoleHP <= 1)
                                    {
                                        consoleHP = 1;
                                        if (console.MarkDestroyed())
                                        {
                                            // Record this for points
                                            score.ConsoleDestroyed();
                                            UpdateScoreCommand(11, score.GetConsolesDestroyed());
                                        }
                                    }
                                    console.SetHitPoints(consoleHP);
                                }
                            }
                        }
                        else
                        {
                            // enemy moves towards player
                            float angle = scenario.GetEnemyMovementDirection(enemy);
                            // Enemies not held up by a console move along the heading the scenario
                            // chooses, by the stun-scaled distance above.
                            enemy.Move(distance, map, angle);
                            if (enemy.IsHostile())
                            {
                                // Kick attack
                                if (obj.Dist < 0.25)
                                {
                                    // Contact range is under 0.25. Subtype 4 sets every role's
                                    // health to 0. Subtype 2 costs each living role a quarter of
                                    // its health behind cover, or half in the open: 80 becomes 60
                                    // or 40. It also kills the attacker and flags a grenade event.
                                    int subtype = obj.GetSubtype();
                                    if (subtype == 4)
                                    {
                                        for (int ii = 0; ii < 5; ii++)
                                        {
                                            SetHitPoints(0, ii);
                                        }
                                    }
                                    else if (subtype == 2)
                                    {
                                        for (int ii = 0; ii < 5; ii++)
                                        {
                                            float hitPoints = GetHitPoints(ii);
                                            if (hitPoints > 0)
                                            {
                                                if (IsBehindCover())
                                                {
                                                    SetHitPoints(hitPoints / 4 * 3, ii);
                                                }
                                                else
                                                {
                                                    SetHitPoints(hitPoints / 2, ii);
                                                }
                                            }
                                        }
                                        last_enemy_grenade = -2;
                                        enemy.SetHitPoints(0);
                                    }
                                }
                                // Enemy fires at the group
                                if (obj.Dist < SHORT_RANGE && enemy.IsReadyToFire())
                                {
                                    combat = true;
                                    if (lastHitTaken == -1)
                                        lastHitTaken = startFrameTime;
                                    // choose a random target taking into account target availability
                                    int target = MARINE;
                                    // The marine is the default target. If the marine slot is
                                    // free, or on a coin flip, a random index from 0 to 4 is
                                    // picked instead.
                                    if (IsRoleAvailable(target) || AwayTeamGame.Random() > 0.5)
                                    {
                                        target = (int)(AwayTeamGame.Random() * 5);
                                    }
                                    // Walks down from the target, wrapping from 0 to 4, until it
                                    // reaches a taken role, for at most five steps. Example: a
                                    // random 1 that is free, with 0 taken, moves to 0. If all five
                                    // slots are free, nobody is damaged below.
                                    for (int tries = 0; tries < 5 && IsRoleAvailable(target); tries++)
                                    {
                                        target--;
                                        if (target < 0)
                                            target = 4;
                                    }
                                    float hit = enemy.GetPlayerDamage(GetDifficulty());
                                    for (int i = 0; i < 5; i++)
                                    {
                                        if (!IsRoleAvailable(i))
                                        {
                                            // apply damage
                                            float dam = hit;
                                            // The target takes full damage and other team members
                                            // half, halved again behind cover; stun damage is
                                            // twice the health damage. Example: a hit of 10 on a
                                            // non-target behind cover costs 2.5 health and 5 stun.
                                            if (i != target)
                                                dam /= 2;
                                            if (IsBehindCover())
                                                dam /= 2;
                                            SetHitPoints(GetHitPoints(i) - dam, i);
                                            // also apply stun damage
                                            float stun_dam = dam * 2;
                                            SetStunLevel(GetStunLevel(i) - stun_dam, i);
                                        }
                                    }
                                }
                                else if (enemy.IsReadyToFire())
                                {
                                    // fires at closest ally
                                    EnemyObject closest_enemy = enemy.GetNearestEnemy(GetMapEnumerable(NON_COVER_INDEX));
                                    // A hostile enemy outside short range shoots the nearest other
                                    // EnemyObject, if any. Cover halves the hit, health is floored
                                    // at 0, and stun drops by twice the hit.
                                    if (closest_enemy != null)
                                    {
                                        float hit = enemy.GetPlayerDamage(GetDifficulty());
                                        if (closest_enemy.IsBehindCover())
                                        {
                                            hit /= 2;
                                        }
                                        float hitPoints = closest_enemy.GetHitPoints() - hit;
                                        if (hitPoints <= 0)
                                        {
                                            hitPoints = 0;
                                        }
                                        closest_enemy.SetHitPoints(hitPoints);
                                        closest_enemy.SetStunLevel(closest_enemy.GetStunLevel() - (hit * 2));
                                    }
                                }
                                // Enemy Grenade
                                if (obj.Dist < 10 && last_enemy_grenade == -1 && !enemy.IsNative() && enemy.GetSubtype() == 5 && enemy.IsReadyToThrow())
                                {
                                    last_enemy_grenade = startFrameTime;
                                    last_enemy_grenade_emp = enemy.IsEMPGrenade(false);
                                }
                            }
                            else if (!enemy.IsNative() && enemy.IsReadyToFire())
                            {
                                // enemy is no longer hostile
                                EnemyObject closestEnemy = enemy.GetLastTarget();
                                // A non-hostile, non-native enemy fights for the team. It keeps
                                // shooting its last target while that target lives, and otherwise
                                // picks the nearest EnemyObject.
                                if (closestEnemy == null)
                                {
                                    closestEnemy = enemy.GetNearestEnemy(GetMapEnumerable(NON_COVER_INDEX));
                                }
                                if (closestEnemy != null)
                                {
                                    float hit = enemy.GetPlayerDamage(GetDifficulty());
                                    if (closestEnemy.IsBehindCover())
                                    {
                                        hit /= 2;
                                    }
                                    // Cover and distance beyond SHORT_RANGE each halve the hit: 8
                                    // against a covered target out of range becomes 2. A kill
                                    // clears the ally target so the next shot searches again.
                                    if (enemy.GetDistanceTo(closestEnemy) > SHORT_RANGE)
                                    {
                                        hit /= 2;
                                    }
                                    float hitPoints = closestEnemy.GetHitPoints() - hit;
                                    if (hitPoints > 0)
                                    {
                                        enemy.SetAllyTarget(closestEnemy);
                                    }
                                    else
                                    {
                                        hitPoints = 0;
                                        enemy.SetAllyTarget(null);
                                    }

                                    closestEnemy.SetHitPoints(hitPoints);
                                    closestEnemy.SetStunLevel(closestEnemy.GetStunLevel() - (hit * 2));
                                    if (enemy.Dist < LONG_RANGE)
                                    {
                                        combat = true;
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    if (obj is ConsoleObject console)
                    {
                        // consoles overheat over time
                        if (console.IsOverheating())
                        {
                            // Overheating consoles lose breach_damage per second. They use the
                            // same floor of 1 and the same one-time scoring of destruction as the
                            // enemy attacks.
                            float hitPoints = console.GetHitPoints() - breach_damage / fps;
                            if (hitPoints <= 1)
                            {
                                hitPoints = 1;
                                if (console.MarkDestroyed())
                                {
                                    // Record this for points
                                    score.ConsoleDestroyed();
                                    UpdateScoreCommand(11, score.GetConsolesDestroyed());
                                }
                            }
                            console.SetHitPoints(hitPoints);
                        }
                    }
                }
            }
            // send map updates to clients
            if (last_game_update == -1L || (Environment.TickCount - last_game_update > 250))
            {
                last_game_update = Environment.TickCount;
                lock (clientSockets)
                {
                    for (int i = 0; i < clientSockets.Count; i++)
                    {
                        if (IsRoleTaken(clientSockets[i].role))
                        {
                            TransmitMapData(clientSockets[i], false);
                        }
                    }
                }
            }
            return combat;
        }

        /// <summary>
        /// The grenade field has three states: -1 idle, -2 a one-shot notice, or a throw timestamp.
        /// A notice is cleared to idle and reported as an event; a timestamp takes effect once more
        /// than FIRE_RATE has passed. Returns false while idle or still waiting.
        /// </summary>
        public override bool UpdateEnemyGrenades(long startFrameTime)
        {
            if (last_enemy_grenade == -2)
            {
                last_enemy_grenade = -1L;
                return true;
            }
            else if (last_enemy_grenade != -1L && (startFrameTime - last_enemy_grenade > FIRE_RATE))
            {
                // The EMP drain is applied to the host's view, and a PowerCellPacket with command
                // 100 and role 0 goes to all role holders.
                if (last_enemy_grenade_emp)
                {
                    // PowerCellCommand updates the host's power cells
                    PowerCellCommand(100, hostRole);
                    // Send packets to all clients for consistency of data
                    SendPacketToAllClients(new PowerCellPacket(100, 0));
                }
                else
                {
                    // enemy grenades stun all unless behind cover then they stun half 
                    for (int i = 0; i < 5; i++)
                    {
                        // Stun grenades remove 80 stun, or 40 behind cover, floored at 0. Example:
                        // 60 becomes 20 behind cover and 0 in the open. Slots already at 0 are
                        // skipped.
                        float stun = GetStunLevel(i);
                        if (stun > 0)
                        {
                            float stun_dam = 80f;
                            if (IsBehindCover())
                            {
                                stun_dam /= 2;
                            }
                            stun = stun - stun_dam;
                            if (stun < 0)
                            {
                                stun = 0;
                            }
                            SetStunLevel(stun, i);
                        }
                    }
                }
                last_enemy_grenade = -1;
                return true;
            }
            return false;
        }

        public override void BlasterFired(float damage, AwayTeamObject obj, int setting)
        {
            // Health is floored at 0. Only an enemy that survives the shot loses stun and becomes
            // aggroed, so a killing shot adds no stun. Stun is not floored and can go negative,
            // which leaves the enemy overstunned in Update.
            float hitPoints = obj.GetHitPoints() - damage;
            // server side, no destroyed flag, just set to 0.
            if (hitPoints <= 0)
            {
                obj.SetHitPoints(0);
            }
            else
            {
                obj.SetHitPoints(hitPoints);
                if (obj is EnemyObject enemy)
                {
                    // apply stun damage and aggravate the enemy
                    float stun = enemy.GetStunLevel() - enemy.GetStunDamage(setting);
                    enemy.SetStunLevel(stun);
                    enemy.SetAggroed();
                }
            }
        }

        public override void PowerCellCommand(int command, int role)
        {
            // Commands for another role are forwarded to whichever client holds it. Commands for
            // the host's own role act on the local view.
            if (role != hostRole)
            {
                // command is for a client, send it to that client.
                SendPacketToClient(role, new PowerCellPacket(command, role));
            }
            else
            {
                // host sent it, update power cells and send update to clients later
                GetPlayerView(role).UpdatePowerCells(command);
            }
        }

        public override void UpdateScoreCommand(int category, int number)
        {
            // Score changes are only broadcast from here; the score object itself is updated by
            // the caller.
            SendPacketToAllClients(new UpdateScorePacket(category, number));
        }

        public override void PlayerGrenadeExplodes(int type, float targetX, float targetY, float targetDist)
        {
            // find enemies or electronics within range and apply grenade damage
            foreach (AwayTeamObject obj in GetMapEnumerable(0))
            {
                // Blast radius is 3 around the target point, checked against every map object
                // including cover. An object at (4,5) and a target at (2,3) are sqrt(8), about
                // 2.83, apart, so the object is hit.
                float xDist = targetX - obj.GetX();
                float yDist = targetY - obj.GetY();
                if (Math.Sqrt(xDist * xDist + yDist * yDist) <= 3)
                {
                    switch (type)
                    {
                        case MarineView.EMP_GRENADE:
                            if (obj is EnemyObject g)
                            {
                                g.SlowFireRate();
                            }
                            else if (obj.IsElectronic())
                            {
                                // EMP slows enemies' fire rate and costs electronics 160 health,
                                // never taking them below 1.
                                float hitPoints = obj.GetHitPoints() - 160;
                                if (hitPoints <= 0)
                                {
                                    hitPoints = 1; // never destroy an object from a nadion pulse, will be repaired
                                }
                                obj.SetHitPoints(hitPoints);
                            }
                            break;
                        case MarineView.FRAG_GRENADE:
                        case MarineView.LIMPET_MINE:
                            // Frag grenades and limpet mines cost any object in range
                            // GRENADE_DAMAGE, floored at 0.
                            float hitPts = obj.GetHitPoints() - GRENADE_DAMAGE;
                            if (hitPts <= 0)
                            {
                                obj.SetHitPoints(0);
                            }
                            else
                            {
                                obj.SetHitPoints(hitPts);
                            }
                            break;
                        case MarineView.STUN_GRENADE:
                            if (obj is EnemyObject enemy)
                            {
                                // Stun grenades cut an enemy's stun by 160 with no floor. Enemies
                                // that end up below 0 are skipped by Update's movement and attacks
                                // until they recover.
                                float stun = enemy.GetStunLevel() - 160;
                                enemy.SetStunLevel(stun);
                            }
                            break;
                    }
                }
            }
            // affect the players as well
            if (targetDist < 3)
            {
                // A blast closer than 3 to the team hits all five role slots, taken or not. EMP
                // drains power cells locally for the host's role and by packet for every other
                // role; frag, mine and stun grenades change health and stun without a floor.
                for (int i = 0; i < 5; i++)
                {
                    switch (type)
                    {
                        case MarineView.EMP_GRENADE:
                            // let the player handle this event, it will result in a command to notify the clients
                            if (i == hostRole)
                            {
                                GetPlayerView(hostRole).UpdatePowerCells(100);
                            }
                            else
                            {
                                SendPacketToClient(i, new PowerCellPacket(100, i));
                            }
                            break;
                        case MarineView.FRAG_GRENADE:
                        case MarineView.LIMPET_MINE:
                            float hitPoints = GetHitPoints(i) - GRENADE_DAMAGE;
                            SetHitPoints(hitPoints, i);
                            break;
                        case MarineView.STUN_GRENADE:
                            float stun = GetStunLevel(i) - 160;
                            SetStunLevel(stun, i);
                            break;
                    }
                }
            }
        }
        
        public override void MedikitUsed(int hypo_selected, int role, EnemyObject enemy)
        {
            // STIM sets stun to 100 and BOOST sets health to 100, for the given ally or, when no
            // ally is passed, for the role. Code 100 ends regeneration and code 101 starts it.
            // Ending it for an ally clears whichever ally is boosted.
            switch (hypo_selected)
            {
                case DoctorView.STIM_HYPO:
                    if (enemy != null)
                    {
                        enemy.SetStunLevel(100);
                    }
                    else
                    {
                        SetStunLevel(100, role);
                    }
                    break;
                case DoctorView.BOOST_HYPO:
                    if (enemy != null)
                    {
                        enemy.SetHitPoints(100);
                    }
                    else
                    {
                        SetHitPoints(100, role);
                    }
                    break;
                case 100:
                    if (enemy != null)
                    {
                        // kill the boost
                        SetRegenAlly(null);
                    }
                    else
                    {
                        // kill the boost
                        SetRegenActive(false, role);
                    }
                    break;
                case 101:
                    if (enemy != null)
                    {
                        // boost an ally
                        SetRegenAlly(enemy);
                    }
                    else
                    {
                        // the player gets the boost
                        base.SetRegenActive(true, role);
                    }
                    break;
            }
        }

        public override void ObjectScanned(AwayTeamObject obj)
        {
            // Each scan report raises the level by one with no cap. Update's auto-scan only lifts
            // level 0 to 1.
            obj.SetScanLevel(obj.GetScanLevel() + 1);
        }

        public override void SetObjectActive(AwayTeamObject obj, bool active)
        {
            // Only broadcasts the change. The local object is not touched here.
            SendPacketToAllClients(new ObjectActivePacket(obj, active));
        }

        public override void CommsMessageSent(int type, int state)
        {
            // A comms message is broadcast only when processing reports that other players need
            // it.
            if (ProcessCommsMessage(type, state))
            {
                SendPacketToAllClients(new CommsMessagePacket(type, state));
            }
        }
        /// <summary>
        /// Type 0 toggles cover and reports an update, so it is broadcast. Type 1 toggles resupply
        /// without reporting; a state of 0 resets the host view's resupplies, and any returned
        /// resupply object is made visible to the marine and doctor by direct packets. Other types
        /// do nothing.
        /// </summary>
        private bool ProcessCommsMessage(int type, int state)
        {
            bool update = false;
            switch(type)
            {
                case 0:
                    // request cover
                    SetCover(state == 1);
                    update = true;
                    break;
                case 1:
                    // request resupply
                    AwayTeamObject resupply = SetResupplied(state == 1);
                    if (state == 0)
                    {
                        // Reset the available resupplies
                        GetPlayerView(hostRole).Resupply(false);
                    }
                    if (resupply != null)
                    {
                        // make the objects visible again
                        SendPacketToClient(MARINE, new ObjectActivePacket(resupply, true));
                        SendPacketToClient(DOCTOR, new ObjectActivePacket(resupply, true));
                    }
                    break;
            }
            return update;
        }

        public override void CommsMessageSent(int type, EnemyObject target, AwayTeamObject destination)
        {
            if (ProcessCommsMessage(type, target, destination))
            {
                SendPacketToAllClients(new CommsMessagePacket(type, target, destination));
            }
        }

        /// <summary>
        /// Types 2 to 7 cast the target to EnemyObject, so a target of another kind throws
        /// InvalidCastException. Only surrender, type 2, reports an update. Taunts, bluffs and
        /// movement orders change server-side state only.
        /// </summary>
        private bool ProcessCommsMessage(int type, AwayTeamObject target, AwayTeamObject destination)
        {
            bool update = false;
            switch(type)
            {
                case 2:
                    // request surrender
                    ((EnemyObject) target).SetHostile(false);
                    AwayTeamView.UpdateSurrender();
                    update = true;
                    break;
                case 3:
                    // taunt
                    ((EnemyObject)target).SetTaunted();
                    break;
                case 4:
                    // bluff
                    ((EnemyObject)target).SetBluffed();
                    break;
                case 5:
                    // move to destination
                    ((EnemyObject)target).SetCommsOrder(LeaderView.HAIL_ALLY_DEFEND);
                    ((EnemyObject)target).SetCommsTarget(destination);
                    break;
                case 6:
                    // run to destination
                    ((EnemyObject)target).SetCommsOrder(LeaderView.HAIL_ALLY_ATTACK);
                    ((EnemyObject)target).SetCommsTarget(destination);
                    break;
                case 7:
                    // stay
                    ((EnemyObject)target).SetCommsOrder(-1);
                    break;
            }
            return update;
        }

        public override void CommsMessageSent(int type, EnemyObject target, int direct_order)
        {
            // Direct orders of 5 or more are stored as given, and anything lower becomes -1.
            // Nothing is broadcast for them.
            if (direct_order >= 5)
            {
                target.SetCommsOrder(direct_order);
            }
            else
            {
                target.SetCommsOrder(-1);
            }
        }

        public override void ObjectAnalyzed(AwayTeamObject obj, float hit_points, Instruction instr)
        {
            // analysis is done on the host, but must be transmitted to everyone
            obj.SetHitPoints(hit_points);
            if (instr != null)
            {
                if (hostRole == SCOUT)
                {
                    // security sends to the technician
                    SendPacketToClient(TECHNICIAN, new ObjectAnalyzedPacket(obj, hit_points, instr));
                }
                else if (hostRole == TECHNICIAN)
                {
                    // regardless of whether or not the technician was doing the analysis, other team members
                    // need to be notified about the analyzed device, by sending it to security
                    SendPacketToClient(SCOUT, new ObjectAnalyzedPacket(obj, hit_points, instr));
                }
            }
        }

        public override void ObjectRepaired(AwayTeamObject obj, int current_instruction)
        {
            // Repair progress is forwarded to the scout only when the host is the technician.
            if (hostRole == TECHNICIAN)
            {
                SendPacketToClient(SCOUT, new ObjectRepairedPacket(obj, current_instruction));
            }
        }

        // *****************************
        // *        Listener Code      *
        // *****************************
        protected override void ConnectionChanged(string ipAddress)
        {
            // The address is stored for GetIpAddress. Wi-Fi available starts a listener thread if
            // none is running, and Wi-Fi lost tears down the listener and all clients. Either way
            // the current host or role screen is told of the change.
            this.ipAddress = ipAddress;
            if (IsWifiAvailable())
            {
                // There is a wireless connection, start/resume the server
                if (serverThread == null)
                {
                    serverThread = new Thread(new ThreadStart(StartListening));
                    serverThread.Start();
                }
            }
            else
            {
                // The wireless connection has been dropped, kill the server thread
                if (serverThread != null)
                {
                    Destroy();
                }
            }
            if (AwayTeamGame.activity is HostActivity ha)
            {
                ha.ConnectionChanged(ipAddress);
            }
            if (AwayTeamGame.activity is RoleActivity ra)
            {
                ra.ConnectionChanged(ipAddress);
            }
        }

        /// <summary>
        /// Runs on serverThread for the server's lifetime. It accepts one client at a time, greets
        /// it, and loops. Destroy's interrupt, or a socket error, leaves the loop through an
        /// exception, and the finally block then closes and clears the socket.
        /// </summary>
        public static void StartListening()
        {
            Log.Info(TAG, "Opening server socket...");

            IPHostEntry ipHostInfo = Dns.GetHostEntry(Dns.GetHostName());
            // Binds to the first address of the device's own DNS entry; that address's family also
            // decides the socket's address family.
            IPAddress ipAddress = ipHostInfo.AddressList[0];
            IPEndPoint localEndPoint = new IPEndPoint(ipAddress, SERVER_SOCKET_PORT);

            // Create a TCP/IP socket.  
            serverSocket = new Socket(ipAddress.AddressFamily,
                SocketType.Stream, ProtocolType.Tcp);
            Log.Debug(TAG, "Listening on server socket");
            // Bind the socket to the local endpoint and listen for incoming connections.
            try
            {
                // ReuseAddress lets a new server bind the same port soon after a previous one has
                // closed.
                serverSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
                serverSocket.Bind(localEndPoint);
                serverSocket.Listen(MAX_CONNECTIONS);
                MakeToast("Waiting for a connection...");

                while (serverSocket != null)
                {
                    // Set the event to nonsignaled state.  
                    acceptDone.Reset();
                    // Both the event and the handoff are reset before BeginAccept. A callback that
                    // fires quickly then cannot have its result wiped or its signal missed.
                    acceptedClient = null;

                    // Start an asynchronous socket to listen for connections.  
                    serverSocket.BeginAccept(
                        new AsyncCallback(AcceptCallback), serverSocket);

                    // Wait until a connection is made before continuing.  
                    acceptDone.WaitOne();

                    // send welcome message
                    StateObject state = acceptedClient;
                    if (state == null)
                    {
                        // A failed accept produces no StateObject, so the loop simply tries again.
                        continue;   // the accept failed
                    }
                    Socket socket = state.workSocket;

                    // The new client gets the welcome text, the game version and a role snapshot
                    // with role -1, in that order, before it has a role.
                    Send(socket, new WelcomePacket(WELCOME_MESSAGE));
                    Send(socket, new VersionPacket(GetVersion()));
                    int team = 0;

                    byte[] status = new byte[5];
                    // Load the array with the roles to be displayed
                    for (int i = 0; i < 5; i++)
                    {
                        // Role slots are read from the singleton game, since this static method
                        // has no instance of its own. 0 marks a free slot and 1 a taken one.
                        if (GetGame().IsRoleAvailable(i))
                        {
                            status[i] = 0;
                        }
                        else
                        {
                            status[i] = 1;
                        }
                    }
                    Send(socket, new RoleStatusPacket(team, status, -1));
                    Log.Info(TAG, "Welcome Packets sent to client #" + state.clientNumber);
                    // ready for the next client
                }

            }
            catch (ThreadAbortException)
            {
                // do nothing
            }
            catch (Exception e)
            {
                Log.Debug(TAG, "Exception: " + e.Message);
                Log.Verbose(TAG, e.StackTrace);
            }
            finally
            {
                if (serverSocket != null)
                {
                    try
                    {
                        serverSocket.Close();
                    }
                    catch (Exception e)
                    {
                        Log.Debug(TAG, "Close Exception: " + e.Message);
                        Log.Verbose(TAG, e.StackTrace);
                    }
                    serverSocket = null;
                }
                Log.Info(TAG, "Server socket terminated");
                MakeToast("Server terminated");
            }
        }

        public static void AcceptCallback(IAsyncResult ar)
        {
            // Get the socket that handles the client request.  
            Socket listener = (Socket)ar.AsyncState;
            try
            {

                // Runs on a thread-pool thread. EndAccept throws ObjectDisposedException once the
                // listening socket has been closed.
                Socket handler = listener.EndAccept(ar);

                // Create the state object.  
                StateObject state = new StateObject(BUFFER_SIZE, handler);

                // Add this to the list of connected clients
                lock (clientSockets)
                {
                    // The client joins the shared list before its first receive is armed, so it
                    // counts as connected even before it sends anything.
                    clientSockets.Add(state);
                }
                acceptedClient = state;
                Log.Debug(TAG, "Connection request " + clientSockets.Count);
                // Every client starts in the header-reading state: packet null, reading
                // HEADER_LENGTH bytes into offset 0.
                handler.BeginReceive(state.buffer, 0, AwayTeamPacket.HEADER_LENGTH, 0,
                    new AsyncCallback(ReadCallback), state);
            }
            catch (ObjectDisposedException)
            {
                // Server was shutdown.  Nothing to do.
            }
            catch (Exception e)
            {
                Log.Debug(TAG, "Exception: " + e.Message);
                Log.Verbose(TAG, e.StackTrace);
                // log the exception - but don't expose this exception to the caller
            }
            finally
            {
                // Signal the main thread to continue.  
                acceptDone.Set();
            }
        }

        /// <summary>
        /// Receive state machine for each client. While state.packet is null it collects a header;
        /// once set, it collects that packet's payload. state.bytesRead carries partial reads
        /// between callbacks. A disconnect in any path removes the client, shuts its socket down
        /// and closes it, at most once.
        /// </summary>
        public static void ReadCallback(IAsyncResult ar)
        {
            // Retrieve the state object and the handler socket  
            // from the asynchronous state object.  
            bool disconnect = false;
            bool dropped = false;
            StateObject state = (StateObject)ar.AsyncState;
            Socket handler = state.workSocket;

            // Read data from the client socket.
            try
            {
                // Adds this read to the bytes stored earlier. With a header of 8 bytes, a read of
                // 5 stores 5 and asks for 3 more at offset 5; a later read of 3 totals 8 and the
                // header is parsed.
                int bytesRead = handler.EndReceive(ar) + state.bytesRead;
                // The total grows only if EndReceive returned more than 0. A 0 means the client
                // closed the connection, which is handled in the else branch.
                if (bytesRead > state.bytesRead)
                {
                    // There  might be more data, so store the data received so far.  
                    if (state.packet == null)
                    {
                        // need a header
                        if (bytesRead < AwayTeamPacket.HEADER_LENGTH)
                        {
                            state.bytesRead = bytesRead;
                            handler.BeginReceive(state.buffer, bytesRead, AwayTeamPacket.HEADER_LENGTH - bytesRead, 0, new AsyncCallback(ReadCallback), state);
                            return; // incomplete
                        }
                        state.packet = AwayTeamPacket.ParsePacket(state.buffer);
                        // A header that ParsePacket cannot turn into a packet is treated as a
                        // logoff. The client's role is freed and the other clients are sent the
                        // new role snapshot.
                        if (state.packet == null)
                        {
                            // Client logged off
                            MakeToast("Client #" + state.clientNumber + " has disconnected");
                            // return role to available
                            byte[] status = LoadRoleStatus(state.role, GetGame());
                            SendRoleStatus(state, status);
                            disconnect = true;
                        }
                        else
                        {
                            state.bytesRead = 0;
                            // The payload is read into offset 0 and overwrites the header bytes.
                            // ParsePacket has already consumed them.
                            handler.BeginReceive(state.buffer, 0, state.packet.GetPayloadLength(), 0, new AsyncCallback(ReadCallback), state);
                        }
                    }
                    else
                    {
                        if (bytesRead < state.packet.GetPayloadLength())
                        {
                            state.bytesRead = bytesRead;
                            handler.BeginReceive(state.buffer, bytesRead, state.packet.GetPayloadLength() - bytesRead, 0,
                                new AsyncCallback(ReadCallback), state);
                            return; // incomplete
                        }
                        // The payload is complete, so it is parsed and handled on this callback
                        // thread before the next receive is armed. Packets from one client are
                        // therefore processed one at a time and in order.
                        state.packet.ParsePayload(state.buffer);
                        Log.Verbose(TAG, "Read " + (state.packet.GetPayloadLength() + AwayTeamPacket.HEADER_LENGTH) + " bytes from socket.");
                        Log.Debug(TAG, "Packet: " + state.packet);
                        ProcessIncomingPacket(state, (AwayTeamServer) GetGame());
                        // Back to the header state for this client's next packet.
                        state.packet = null;
                        state.bytesRead = 0;
                        handler.BeginReceive(state.buffer, 0, AwayTeamPacket.HEADER_LENGTH, 0,
                            new AsyncCallback(ReadCallback), state);

                    }
                }
                else
                {
                    // A zero-byte read is a clean close. The role is released and the other
                    // clients are notified here, so the finally block only removes the client and
                    // closes its socket.
                    Log.Info(TAG, "Empty response packet recieved");
                    MakeToast("Client #" + state.clientNumber + " has disconnected");
                    // return status to available to server
                    byte[] status = LoadRoleStatus(state.role, GetGame());
                    // notify other clients
                    SendRoleStatus(state, status);
                    disconnect = true;
                }
            }
            catch (ObjectDisposedException)
            {
                // client left, nothing to do
                disconnect = true;
            }
            catch (Exception e)
            {
                Log.Debug(TAG, "Exception: " + e.Message);
                Log.Verbose(TAG, e.StackTrace);
                disconnect = true;
                // Only unexpected exceptions mark the client as dropped. Its role is then released
                // in the finally block, since no earlier path did it.
                dropped = true;
            }
            finally
            {
                lock (clientSockets)
                {
                    // Remove returns false if Destroy has already cleared the list, so such a
                    // socket is not shut down or closed a second time.
                    if (disconnect && clientSockets.Remove(state))
                    {
                        try
                        {
                            if (dropped)
                            {
                                // the connection dropped: its role is available again and the other clients are told
                                SendRoleStatus(state, LoadRoleStatus(state.role, GetGame()));
                            }
                            state.workSocket.Shutdown(SocketShutdown.Both);
                        }
                        catch (Exception e)
                        {
                            Log.Debug(TAG, "Shutdown Exception: " + e.Message);
                            Log.Verbose(TAG, e.StackTrace);
                        }
                        finally
                        {
                            state.workSocket.Close();
                        }
                    }
                }
            }
        }

        private static byte[] LoadRoleStatus(int role, AwayTeamGame game)
        {
            // return status to available to server
            if (role != -1)
            {
                // Frees the given role on the game passed in. The snapshot is then read from the
                // singleton game, so both must be the same object for it to reflect the release.
                game.SetRoleAvailable(role);
            }
            byte[] status = new byte[5];
            for (int i = 0; i < 5; i++)
            {
                if (AwayTeamGame.GetGame().IsRoleAvailable(i))
                {
                    status[i] = 0;
                }
                else
                {
                    status[i] = 1;
                }
            }
            return status;
        }

        private static void SendRoleStatus(StateObject state, byte[] status)
        {
            // notify other clients
            lock (clientSockets)
            {
                // Every client except the one named gets the snapshot, each stamped with its own
                // role; clients without a role are included.
                for (int i = 0; i < clientSockets.Count; i++)
                {
                    if (clientSockets[i] != state)
                    {
                        Send(clientSockets[i].workSocket, new RoleStatusPacket(0, status, clientSockets[i].role));
                    }
                }
            }
        }
        /*
         * Send a packet to a client
         */
        private static void Send(Socket handler, AwayTeamPacket packet)
        {
            // Convert the packet to byte array  
            byte[] packetBuffer = packet.ToByteArray();

            // Begin sending the data to the remote device.  
            handler.BeginSend(packetBuffer, 0, packetBuffer.Length, 0,
                new AsyncCallback(SendCallback), handler);
            // Send only queues the write. The socket travels as the async state so SendCallback
            // can complete it, and send errors surface there only as log lines. Object packets are
            // left out of the debug log because Update sends them about every 250 ms.
            if (!(packet is GameObjectPacket))
            {
                Log.Debug(TAG, "Sending packet " + packet + " to client.");
            }
        }

        private static void SendCallback(IAsyncResult ar)
        {
            // A failed send is only logged. The client stays in the list until its receive
            // callback fails or sees a close.
            try
            {
                // Retrieve the socket from the state object.  
                Socket handler = (Socket)ar.AsyncState;

                // Complete sending the data to the remote device.  
                handler.EndSend(ar);
            }
            catch (Exception e)
            {
                Log.Debug(TAG, "Exception: " + e.Message);
                Log.Verbose(TAG, e.StackTrace);
            }
        }

        /*
         * Process incoming packets from clients
         */
        private static void ProcessIncomingPacket(StateObject state, AwayTeamServer game)
        {
            // Runs on the client's receive thread. Packets carry map indexes that point straight
            // into game.map, and the cases below either change the game, answer the sender, or
            // relay to other clients.
            AwayTeamPacket packet = state.packet;
            switch (packet.GetPacketType())
            {
                case AwayTeamPacket.SET_ROLE_PACKET:
                    // Set Role Packet
                    int index = ((SetRolePacket)packet).GetRole();
                    // Role changes happen only when the request differs from the current role. The
                    // old role is freed first, so a client holding 1 that asks for 3 frees 1,
                    // takes 3, and the snapshot shows 1 free and 3 taken.
                    if (state.role != index)
                    {
                        byte[] status = LoadRoleStatus(state.role, game);
                        if (index == -1)
                        {
                            // Deselecting a role
                            state.role = -1;
                            Log.Debug(TAG, "Client #" + state.clientNumber + " unselected his role");
                        }
                        else if (!game.IsRoleAvailable(index))
                        {
                            // Taken Role
                            state.role = -1;
                            // A request for a taken role still costs the client its old role. It
                            // is answered with a snapshot showing its role as -1.
                            Send(state.workSocket, new RoleStatusPacket(0, status, state.role));
                            Log.Debug(TAG, "Client #" + state.clientNumber + " chose Taken role " + index);
                        }
                        else
                        {
                            // New Role
                            game.SetRoleTaken(index);
                            state.role = index;
                            // The snapshot was built before SetRoleTaken, so this slot is patched
                            // by hand to show as taken.
                            status[index] = 1;
                            Log.Debug(TAG, "Client #" + state.clientNumber + " chose role " + index);
                        }
                        // notify all clients of the status of the roles
                        SendRoleStatus(state, status);
                        GameUpdated();
                    }
                    break;
                case AwayTeamPacket.READY_PACKET:
                    // Role initialization
                    if (state.role != -1)
                    {
                        // send resources
                        game.InitializeRole(0, state.role);
                        // send map data
                        if (scenario != null)
                        {
                            game.TransmitMapData(state, true);
                            if (AwayTeamGame.score != null)
                            {
                                // The scenario packet goes to every role holder, not just the new
                                // client, while the score counters are sent only to the new
                                // client.
                                game.SendPacketToAllClients(new ScenarioPacket(scenario, AwayTeamGame.score));
                                game.TransmitScoreData(state);
                            }
                        } 
                        // send initial pause state
                        Send(state.workSocket, new PausePacket(game.IsPaused()));
                    }
                    break;
                case AwayTeamPacket.OBJECT_SELECTED_PACKET:
                    // Object selected
                    int selected_index = ((ObjectSelectedPacket)packet).GetObjectIndex();
                    RoleSelection.Select role = ((ObjectSelectedPacket)packet).GetRole();
                    bool selected = ((ObjectSelectedPacket)packet).IsSelected();
                    // The client's index is used directly on the shared map, so both sides must
                    // agree on object order.
                    game.map[selected_index].SetSelected(selected, role);
                    break;
                case AwayTeamPacket.BLASTER_FIRED_PACKET:
                    // Blaster fired
                    float damage = ((BlasterFiredPacket)packet).GetDamage();
                    int objIndex = ((BlasterFiredPacket)packet).GetObjectIndex();
                    int setting = ((BlasterFiredPacket)packet).GetSetting();
                    AwayTeamObject target = game.map[objIndex];
                    game.BlasterFired(damage, target, setting);
                    break;
                case AwayTeamPacket.POWER_CELL_PACKET:
                    // sent to the server if a client orders the action.
                    int command = ((PowerCellPacket)packet).GetCommand();
                    int role2 = ((PowerCellPacket)packet).GetRole();
                    game.PowerCellCommand(command, role2);
                    break;
                case AwayTeamPacket.GRENADE_EXPLODES_PACKET:
                    // Grenade explodes
                    int grenade = ((GrenadeExplodesPacket)packet).GetGrenadeType();
                    float targetX = ((GrenadeExplodesPacket)packet).GetTargetX();
                    float targetY = ((GrenadeExplodesPacket)packet).GetTargetY();
                    float targetDist = ((GrenadeExplodesPacket)packet).GetDist();
                    game.PlayerGrenadeExplodes(grenade, targetX, targetY, targetDist);
                    break;
                case AwayTeamPacket.UPDATE_SCORE_PACKET:
                    // Update score
                    int category = ((UpdateScorePacket)packet).GetCategory();
                    int number = ((UpdateScorePacket)packet).GetNumber();
                    // Score changes from a client are applied locally, then relayed unchanged to
                    // every other client, including those without a role.
                    AwayTeamView.UpdateScore(category, number);
                    // send updated score to clients. 
                    lock (clientSockets)
                    {
                        for (int i = 0; i < clientSockets.Count; i++)
                        {
                            if (clientSockets[i] != state)
                            {
                                Send(clientSockets[i].workSocket, packet);
                            }
                        }
                    }
                    break;
                case AwayTeamPacket.MEDIKIT_USED_PACKET:
                    // Medikit used
                    int hypo_type = ((MedikitUsedPacket)packet).GetHypoType();
                    int role3 = ((MedikitUsedPacket)packet).GetRole();
                    int obj_index = ((MedikitUsedPacket)packet).GetObjectIndex();
                    EnemyObject ally = null;
                    // An index of -1 means the hypo targets the player's role. An index that
                    // points at something other than an EnemyObject also falls back to the role.
                    if (obj_index > -1)
                    {
                        AwayTeamObject obj2 = game.map[obj_index];
                        if(obj2 is EnemyObject enemy)
                        {
                            ally = enemy;
                        }
                    }
                    game.MedikitUsed(hypo_type, role3, ally);
                    break;
                case AwayTeamPacket.OBJECT_SCANNED_PACKET:
                    // Object scanned
                    int obj_index2 = ((ObjectScannedPacket)packet).GetObjectIndex();
                    game.ObjectScanned(game.map[obj_index2]);
                    break;
                case AwayTeamPacket.OBJECT_ACTIVE_PACKET:
                    // Object active
                    int obj_index3 = ((ObjectActivePacket)packet).GetObjectIndex();
                    bool active = ((ObjectActivePacket)packet).IsActive();
                    // Only consoles change their active state here, but the packet is relayed to
                    // every other client whatever the object is.
                    if (game.map[obj_index3] is ConsoleObject console)
                    {
                        console.SetActive(active);
                    }
                    lock (clientSockets)
                    {
                        for (int i = 0; i < clientSockets.Count; i++)
                        {
                            if (clientSockets[i] != state)
                            {
                                Send(clientSockets[i].workSocket, packet);
                            }
                        }
                    }
                    break;
                case AwayTeamPacket.COMMS_MESSAGE_PACKET:
                    // Comms message
                    int type = ((CommsMessagePacket)packet).GetCommsType();
                    // Types 0 and 1 carry a state. Type 8 carries a direct order and is not
                    // relayed. Every other type names a target object, and types 5 and 6 also name
                    // a destination.
                    if (type < 2)
                    {
                        int state2 = ((CommsMessagePacket)packet).GetState();
                        // If the ProcessCommsMessage return is true, there is something to update for the other MiniGames
                        if (game.ProcessCommsMessage(type, state2))
                        {
                            lock (clientSockets)
                            {
                                for (int i = 0; i < clientSockets.Count; i++)
                                {
                                    if (clientSockets[i] != state)
                                    {
                                        Send(clientSockets[i].workSocket, packet);
                                    }
                                }
                            }
                        }
                    }
                    else if (type == 8)
                    {
                        int order = ((CommsMessagePacket)packet).GetState();
                        // The target is cast to EnemyObject, so a type 8 order pointing at any
                        // other kind of object throws.
                        EnemyObject target3 = (EnemyObject)game.map[((CommsMessagePacket)packet).GetTargetIndex()];
                        game.CommsMessageSent(type, target3, order);
                    }
                    else
                    {
                        AwayTeamObject target2 = game.map[((CommsMessagePacket)packet).GetTargetIndex()];
                        AwayTeamObject destination2 = null;
                        // Only the move and run orders carry a destination index, and the other
                        // types pass null.
                        if (type == 5 || type == 6)
                        {
                            destination2 = game.map[((CommsMessagePacket)packet).GetDestinationIndex()];
                        }
                        // If the ProcessCommsMessage return is true, there is something to update for the other MiniGames
                        if (game.ProcessCommsMessage(type, target2, destination2))
                        {
                            lock (clientSockets)
                            {
                                for (int i = 0; i < clientSockets.Count; i++)
                                {
                                    if (clientSockets[i] != state)
                                    {
                                        Send(clientSockets[i].workSocket, packet);
                                    }
                                }
                            }
                        }
                    }
                    break;
                case AwayTeamPacket.OBJECT_ANALYZED_PACKET:
                    // Object analyzed
                    int index2 = ((ObjectAnalyzedPacket)packet).GetObjectIndex();
                    float hitPoints = ((ObjectAnalyzedPacket)packet).GetHitPoints();
                    // The analysing client's health reading overwrites the server's. Instructions
                    // are added only to objects that implement IRepairable.
                    game.map[index2].SetHitPoints(hitPoints);
                    if (((ObjectAnalyzedPacket)packet).GetInstructionArray() != null)
                    {
                        if (game.map[index2] is IRepairable fixable)
                        {
                            fixable.AddInstruction(((ObjectAnalyzedPacket)packet).GetInstructionArray());
                            // A host playing technician also checks at once whether the new
                            // instructions finish the repair.
                            if (game.hostRole == TECHNICIAN)
                            {
                                ((TechnicianView)game.GetPlayerView(game.hostRole)).CheckForRepaired(fixable);
                            }
                        }
                        // When the host is neither scout nor technician, it relays between those
                        // two clients: from the scout to the technician, and from anyone else to
                        // the scout.
                        if (game.hostRole != SCOUT && game.hostRole != TECHNICIAN)
                        {
                            // a technician or security person is receiving this and the object has been analyzed
                            // we need to notify all of the others.
                            if (state.role == SCOUT)
                            {
                                game.SendPacketToClient(TECHNICIAN, packet);
                            }
                            else
                            {
                                game.SendPacketToClient(SCOUT, packet);
                            }
                        }
                    }
                    break;
                case AwayTeamPacket.OBJECT_REPAIRED_PACKET:
                    // Object repaired
                    int index3 = ((ObjectRepairedPacket)packet).GetObjectIndex();
                    int currentInstruction = ((ObjectRepairedPacket)packet).GetCurrentInstruction();
                    if (game.map[index3] is IRepairable fixable2)
                    {
                        // A current instruction of -1 means the repair is finished, and any other
                        // value is the step reached.
                        if (currentInstruction == -1)
                        {
                            fixable2.RepairComplete();
                        }
                        else
                        {
                            fixable2.SetCurrentInstruction(currentInstruction);
                        }
                    }
                    // this packet only comes from a technician currently.  If we have support for all roles
                    // being able to repair devices, more work will need to be done.
                    if (game.hostRole != SCOUT)
                    {
                        game.SendPacketToClient(SCOUT, packet);
                    }
                    break;
            }
        }

        private void TransmitScoreData()
        {
            // Share our scoreboard data with a new client
            lock (clientSockets)
            {
                for (int i = 0; i < clientSockets.Count; i++)
                {
                    // Sends the score counters to every client holding a taken role, for example
                    // after a view change in SetPlayerView.
                    if (IsRoleTaken(clientSockets[i].role))
                    {
                        TransmitScoreData(clientSockets[i]);
                    }
                }
            }
        }
        private void TransmitScoreData(StateObject state)
        {
            // Only non-zero counters are sent, so a client receives nothing for a zero. Fixed
            // categories 0 to 11 follow, then scenario state and step 53. Resource counts use
            // SCORE_BLOOD_SAMPLE plus the index, and kill counts 100 plus type 0 to 6: three shots
            // fired becomes UpdateScorePacket(1, 3).
            if (AwayTeamGame.score.GetSurrendered() > 0)
            {
                Send(state.workSocket, new UpdateScorePacket(0, score.GetSurrendered()));
            }
            if (AwayTeamGame.score.GetShotsFired() > 0)
            {
                Send(state.workSocket, new UpdateScorePacket(1, score.GetShotsFired()));
            }
            if (AwayTeamGame.score.GetGrenadesThrown() > 0)
            {
                Send(state.workSocket, new UpdateScorePacket(2, score.GetGrenadesThrown()));
            }
            if (AwayTeamGame.score.GetBoostsUsed() > 0)
            {
                Send(state.workSocket, new UpdateScorePacket(3, score.GetBoostsUsed()));
            }
            if (AwayTeamGame.score.GetStimsUsed() > 0)
            {
                Send(state.workSocket, new UpdateScorePacket(4, score.GetStimsUsed()));
            }
            if (AwayTeamGame.score.GetBloodDrawn() > 0)
            {
                Send(state.workSocket, new UpdateScorePacket(5, score.GetBloodDrawn()));
            }
            if (AwayTeamGame.score.GetCuresUsed() > 0)
            {
                Send(state.workSocket, new UpdateScorePacket(6, score.GetCuresUsed()));
            }
            if (AwayTeamGame.score.GetTrapsDisarmed() > 0)
            {
                Send(state.workSocket, new UpdateScorePacket(7, score.GetTrapsDisarmed()));
            }
            if (AwayTeamGame.score.GetMinesPlaced() > 0)
            {
                Send(state.workSocket, new UpdateScorePacket(8, score.GetMinesPlaced()));
            }
            if (AwayTeamGame.score.GetMinesDetonated() > 0)
            {
                Send(state.workSocket, new UpdateScorePacket(9, score.GetMinesDetonated()));
            }
            if (AwayTeamGame.score.GetConsolesRepaired() > 0)
            {
                Send(state.workSocket, new UpdateScorePacket(10, score.GetConsolesRepaired()));
            }
            if (AwayTeamGame.score.GetConsolesDestroyed() > 0)
            {
                Send(state.workSocket, new UpdateScorePacket(11, score.GetConsolesDestroyed()));
            }
            if (AwayTeamGame.score.GetScenarioState() > 0)
            {
                Send(state.workSocket, new UpdateScorePacket(AwayTeamPacket.SCORE_SCENARIO_STATE, score.GetScenarioState()));
            }
            if (AwayTeamGame.score.GetScenarioStep() > 0)
            {
                Send(state.workSocket, new UpdateScorePacket(53, score.GetScenarioStep()));
            }
            for (int i = 0; i < AwayTeamGame.score.GetNumResources(); i++)
            {
                if (AwayTeamGame.score.GetResourceCount(i) > 0)
                {
                    Send(state.workSocket, new UpdateScorePacket(AwayTeamPacket.SCORE_BLOOD_SAMPLE + i, score.GetResourceCount(i)));
                }
            }
            for (int i = 0; i <= 6; i++)
            {
                if (AwayTeamGame.score.GetKilled(i) > 0)
                {
                    Send(state.workSocket, new UpdateScorePacket(100 + i, score.GetKilled(i)));
                }
            }
        }

        private void TransmitMapData(StateObject state, bool initialize)
        {
            //Send resources first
            Send(state.workSocket, new PlayerStatsPacket(this));
            //Send all the updated objects.
            // Now players can get map data mid-game
            for (int i = 0; i < map.Count; i++)
            {
                // Initializing sends every object. Otherwise only objects of exact type
                // CoverObject are skipped, and only while at 100 health. With 40 undamaged cover
                // and 10 other objects, an update is the stats packet plus 10 object packets.
                // Subclasses of CoverObject are always sent.
                if (initialize || map[i].GetType() != typeof(CoverObject) || map[i].GetHitPoints() != 100)
                {
                    Send(state.workSocket, new GameObjectPacket(i, map[i]));
                }
            }
        }
    }
}
