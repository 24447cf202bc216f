/*
 * Exercises the Away Team protocol over real loopback TCP on SERVER_SOCKET_PORT. Joiner connects
 * to the phone's hosted server to check the greeting, role changes, the map sent on Ready and the
 * handling of bad or lost connections. RawServer listens in the server's place, so the phone's
 * client can be fed chosen packets, whole or in pieces. Both helpers frame packets the way the
 * client does: a HEADER_LENGTH header whose parsed packet gives the payload length, then that many
 * payload bytes. Every test uses the same port, so each helper must be disposed before the next
 * one binds or connects.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Android.Widget;
using Xunit;

namespace ArtemisAway.Tests {
    public class NetworkTests {
        [Fact]
        public void ServerGreetsAClientWithWelcomeVersionAndRoleStatus() {
            using (var phone = new Phone()) {
                HostActivity host = phone.Start<HostActivity>();
                // Player 0 takes Leader before the joiner connects, so the greeting's role status
                // already shows it taken.
                AwayTeamGame.GetGame().SelectRole(0, AwayTeamGame.LEADER);
                using (var joiner = Joiner.Connect(phone)) {
                    Assert.Contains("Artemis Away Team", Assert.IsType<WelcomePacket>(joiner.Receive()).GetMessage());
                    Assert.True(Assert.IsType<VersionPacket>(joiner.Receive())
                        .Matches(host.Resources.GetString(Resource.String.artemis_version)));
                    // Only the first entry is set, the one for the role taken above.
                    Assert.Equal(new byte[] { 1, 0, 0, 0, 0 }, Assert.IsType<RoleStatusPacket>(joiner.Receive()).GetStatus());
                }
            }
        }

        [Fact]
        public void ClientPacketsChangeTheServersGameAndReadyBringsTheMap() {
            using (var phone = new Phone()) {
                phone.Start<HostActivity>();
                phone.Tap(Resource.Id.startButton);
                AwayTeamGame server = AwayTeamGame.GetGame();
                using (var joiner = Joiner.Connect(phone)) {
                    // Every connection begins with the three greeting packets, which must be read
                    // before any reply.
                    joiner.SkipGreeting();
                    joiner.Send(new SetRolePacket(0, AwayTeamGame.MARINE));
                    // Polled, because the server handles the packet on its own thread.
                    Assert.True(phone.WaitFor(() => !server.IsRoleAvailable(AwayTeamGame.MARINE)));

                    // Ready is answered with the player stats, then one GameObjectPacket per map
                    // object in index order.
                    joiner.Send(new ReadyPacket(0, AwayTeamGame.MARINE));
                    Assert.IsType<PlayerStatsPacket>(joiner.Receive());
                    for (int i = 0; i < server.GetMapObjectCount(); i++) {
                        var packet = Assert.IsType<GameObjectPacket>(joiner.Receive());
                        AwayTeamObject sent = server.GetMapObject(i);
                        AwayTeamObject rebuilt = packet.ParsePacket(packet.GetIndex());
                        Assert.Equal(i, rebuilt.Index);
                        Assert.IsType(sent.GetType(), rebuilt);
                        // Compares angle, distance, subtype, hit points and the resistance at
                        // frequency 4 as one tuple, so a failure shows all five values.
                        Assert.Equal((sent.Angle, sent.Dist, sent.GetSubtype(), sent.GetHitPoints(), sent.GetResistance(4)),
                            (rebuilt.Angle, rebuilt.Dist, rebuilt.GetSubtype(), rebuilt.GetHitPoints(), rebuilt.GetResistance(4)));
                    }

                    AwayTeamObject enemy = server.GetMapObject(AwayTeamGame.NON_COVER_INDEX);
                    float hitPoints = enemy.GetHitPoints();
                    joiner.Send(new BlasterFiredPacket(30f, enemy, 2));
                    // Hit points must drop by exactly the 30 sent in the packet.
                    Assert.True(phone.WaitFor(() => enemy.GetHitPoints() == hitPoints - 30f));
                }
            }
        }

        [Fact]
        public void ABufferWithoutTheHeaderIsRefusedAndItsSenderDropped() {
            byte[] headerless = new SetRolePacket(0, AwayTeamGame.SCOUT).ToByteArray();
            // Zeroes the first four bytes of an otherwise valid packet, and parsing must then
            // return null instead of a packet.
            Array.Clear(headerless, 0, 4);
            Assert.Null(AwayTeamPacket.ParsePacket(headerless));

            using (var phone = new Phone()) {
                phone.Start<HostActivity>();
                AwayTeamGame server = AwayTeamGame.GetGame();
                using (var joiner = Joiner.Connect(phone)) {
                    joiner.SkipGreeting();
                    joiner.Send(new SetRolePacket(0, AwayTeamGame.SCOUT));
                    Assert.True(phone.WaitFor(() => !server.IsRoleAvailable(AwayTeamGame.SCOUT)));

                    // Sent on the live connection, this buffer must make the server drop the
                    // joiner, freeing its Scout role.
                    joiner.Stream.Write(headerless);
                    Assert.True(phone.WaitFor(() => server.IsRoleAvailable(AwayTeamGame.SCOUT)));
                    // Read returns 0 once the server has closed its end.
                    Assert.Equal(0, joiner.Stream.Read(new byte[1]));
                }
            }
        }

        [Fact]
        public void AJoinerWhoseConnectionIsResetLosesItsRole() {
            using (var phone = new Phone()) {
                phone.Start<HostActivity>();
                AwayTeamGame server = AwayTeamGame.GetGame();
                using (var joiner = Joiner.Connect(phone)) {
                    joiner.SkipGreeting();
                    joiner.Send(new SetRolePacket(0, AwayTeamGame.SCOUT));
                    Assert.True(phone.WaitFor(() => !server.IsRoleAvailable(AwayTeamGame.SCOUT)));
                    joiner.Stream.Socket.Close(0);   // the connection is reset, not closed
                }
                // By now the joiner has been disposed. The server must notice the reset and free
                // the role.
                Assert.True(phone.WaitFor(() => server.IsRoleAvailable(AwayTeamGame.SCOUT)));
            }
        }

        [Fact]
        public void JoinerReadsPacketsThatArriveInPieces() {
            using (var phone = new Phone())
            using (var server = RawServer.Join(phone)) {
                byte[] welcome = new WelcomePacket("Welcome").ToByteArray();
                byte[] bytes = welcome.Concat(new VersionPacket("0.0").ToByteArray()).ToArray();
                // the welcome's payload, then the version's header, each in two pieces
                int sent = 0;
                // sent holds the previous end, so each Write sends the bytes from sent up to end.
                // With these three ends, the whole buffer goes out exactly once, in three pieces.
                foreach (int end in new[] { AwayTeamPacket.HEADER_LENGTH + 3, welcome.Length + 10, bytes.Length }) {
                    Thread.Sleep(500);   // the joiner has read what came before
                    server.Client.GetStream().Write(bytes, sent, end - sent);
                    sent = end;
                }
                var status = phone.View<TextView>(Resource.Id.statusTextView);
                // The version 0.0 gives the mismatch text, so reaching it shows that both packets
                // were reassembled from the pieces.
                Assert.True(phone.WaitFor(() => status.Text == "Version Mismatch - Simulation may not work properly"));
            }
        }

        [Fact]
        public void AServerThatLeavesDuringTheHandshakeReleasesTheJoinersWait() {
            using (var phone = new Phone())
            using (var server = RawServer.Join(phone)) {
                server.Send(new WelcomePacket("Welcome"));
                // Only the welcome arrives before the server closes, in the middle of the
                // handshake.
                server.Client.Close();
                var status = phone.View<TextView>(Resource.Id.statusTextView);
                Assert.True(phone.WaitFor(() => status.Text == "Server disconnected"));
                // Reads the client's private static receiveDone event by reflection. The
                // disconnect must set it, so nothing stays blocked on the handshake.
                var handshake = (ManualResetEvent)typeof(AwayTeamClient).GetField("receiveDone", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                Assert.True(handshake.WaitOne(5000));
            }
        }

        [Fact]
        public void JoinerRetriesARefusedConnectionThenReportsAVersionMismatchAndTheLostServer() {
            using (var phone = new Phone()) {
                phone.Start<MainActivity>();
                phone.View<EditText>(Resource.Id.editText).Text = "127.0.0.1";
                phone.Tap(Resource.Id.joinButton);
                var status = phone.View<TextView>(Resource.Id.statusTextView);
                // No listener is up yet, so the first attempt is refused.
                Assert.True(phone.WaitFor(() => status.Text.Contains("refused")));

                // a server of another version comes up: the client's retry timer finds it about 9 s later
                var listener = new TcpListener(IPAddress.Loopback, AwayTeamGame.SERVER_SOCKET_PORT);
                listener.Start();
                try {
                    Task<TcpClient> accepted = listener.AcceptTcpClientAsync();
                    // Allows 15000 ms, longer than the retry gap of about 9 s.
                    Assert.True(phone.WaitFor(() => accepted.IsCompleted, 15000));
                    using (TcpClient server = accepted.Result) {
                        foreach (AwayTeamPacket packet in new AwayTeamPacket[] { new WelcomePacket("Welcome"),
                                new VersionPacket("0.0"), new RoleStatusPacket(0, new byte[] { 0, 1, 0, 0, 0 }, -1) }) {
                            server.GetStream().Write(packet.ToByteArray());
                        }
                        Assert.True(phone.WaitFor(() => status.Text == "Version Mismatch - Simulation may not work properly"));
                        // The disabled Scout button shows that the role status with its second
                        // entry taken was applied.
                        Assert.True(phone.WaitFor(() => !phone.View<Button>(Resource.Id.scoutButton).Enabled));
                    }
                    // Leaving the using block closes the accepted connection, which the client
                    // must report.
                    Assert.True(phone.WaitFor(() => status.Text == "Server disconnected"));
                } finally {
                    // Stops the listener even when an assert fails, freeing the port for the tests
                    // that follow.
                    listener.Stop();
                }
            }
        }
    }

    /** A server played over a raw TCP listener on this machine, that a joiner from the main menu connects to. */
    internal sealed class RawServer : IDisposable {
        /// <summary>
        /// Binds the loopback address on the game's port, the same address the phone is told to
        /// join.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, AwayTeamGame.SERVER_SOCKET_PORT);

        public TcpClient Client { get; private set; }

        /** Joins from the main menu and accepts the joiner's connection. */
        public static RawServer Join(Phone phone) {
            var server = new RawServer();
            // The listener is up before the menu opens, so the join's first attempt finds it.
            server.listener.Start();
            phone.Start<MainActivity>();
            phone.View<EditText>(Resource.Id.editText).Text = "127.0.0.1";
            Task<TcpClient> accepted = server.listener.AcceptTcpClientAsync();
            phone.Tap(Resource.Id.joinButton);
            Assert.True(phone.WaitFor(() => accepted.IsCompleted));
            server.Client = accepted.Result;
            // NoDelay turns off Nagle's algorithm, so the pieces written by
            // JoinerReadsPacketsThatArriveInPieces are not merged before sending.
            server.Client.NoDelay = true;
            return server;
        }

        /// <summary>
        /// Writes each packet's full bytes in order on the accepted connection.
        /// </summary>
        public void Send(params AwayTeamPacket[] packets) {
            foreach (AwayTeamPacket packet in packets) {
                Client.GetStream().Write(packet.ToByteArray());
            }
        }

        /// <summary>
        /// Closes the accepted connection, then stops the listener, freeing the port.
        /// </summary>
        public void Dispose() {
            Client.Dispose();
            listener.Stop();
        }
    }

    /** A joiner played over a raw TCP connection to the server on this machine. */
    internal sealed class Joiner : IDisposable {
        private readonly TcpClient client;

        private Joiner(TcpClient client) {
            this.client = client;
            Stream = client.GetStream();
            // With a 5 s read timeout, a packet that never arrives fails the test with an
            // IOException instead of hanging it.
            Stream.ReadTimeout = 5000;
        }

        public NetworkStream Stream { get; }

        /** Connects once the server listens. */
        public static Joiner Connect(Phone phone) {
            TcpClient connected = null;
            // Retries until a connection succeeds, since the server may not be listening yet. A
            // refused attempt throws SocketException and counts as false.
            Assert.True(phone.WaitFor(() => {
                try {
                    connected = new TcpClient("127.0.0.1", AwayTeamGame.SERVER_SOCKET_PORT);
                    return true;
                } catch (SocketException) {
                    return false;
                }
            }));
            return new Joiner(connected);
        }

        public void Send(AwayTeamPacket packet) {
            Stream.Write(packet.ToByteArray());
        }

        /** Reads the next packet, as the client does: the header, then its payload. */
        public AwayTeamPacket Receive() {
            // The header alone gives the packet's type and payload length. ParsePacket builds the
            // typed packet, which then reads exactly that many payload bytes.
            AwayTeamPacket packet = AwayTeamPacket.ParsePacket(Read(AwayTeamPacket.HEADER_LENGTH));
            packet.ParsePayload(Read(packet.GetPayloadLength()));
            return packet;
        }

        /** Welcome, Version and RoleStatus. */
        public void SkipGreeting() {
            // Reads the welcome, version and role status packets that start every connection.
            for (int i = 0; i < 3; i++) {
                Receive();
            }
        }

        private byte[] Read(int length) {
            var buffer = new byte[length];
            // ReadExactly blocks until all the bytes arrive, and throws EndOfStreamException if
            // the connection ends first.
            Stream.ReadExactly(buffer, 0, length);
            return buffer;
        }

        public void Dispose() {
            // Disposing the client also closes the Stream handed out by the constructor.
            client.Dispose();
        }
    }
}
