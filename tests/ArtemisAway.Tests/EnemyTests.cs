/*
 * Drives the server's simulation of a hosted Elimination game directly, with no player connected.
 * Each test hosts through the host screen, then builds or places enemy objects and calls the
 * server's entry points (Update, BlasterFired, CommsMessageSent) as the game thread or a joiner's
 * packets would. The assertions then read the objects' flags. One test round-trips an enemy
 * through a GameObjectPacket and checks its melee flag both when the object is first rebuilt and
 * after a later update.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Xunit;

namespace ArtemisAway.Tests {
    /** Enemies, allies and natives of a hosted Elimination game, as the server's simulation plays them. */
    public class EnemyTests {
        [Fact]
        public void AnEnemyFiringAtTheGroupWhileNoRoleIsTakenLetsTheFrameEnd() {
            using (var phone = new Phone()) {
                AwayTeamServer server = Host(phone);
                // Puts the first non-cover object 3 m straight ahead, within reach of the group,
                // while no player has taken a role.
                server.GetMapObject(AwayTeamGame.NON_COVER_INDEX).SetLocation(0, 3);
                // The frame runs on a pool thread, so a frame that never returns shows up as a
                // failed Wait instead of a hung test run.
                Task<bool> frame = Task.Run(() => {
                    long lastHitTaken = -1;
                    // -1 means no hit has been taken yet. Update takes the value by ref, so it is
                    // a local declared inside the lambda.
                    return server.Update(30, System.Environment.TickCount, ref lastHitTaken);
                });
                // Wait gives up after 5000 ms and returns false if the frame is still running.
                Assert.True(frame.Wait(5000));
                Assert.True(frame.Result);   // it fired: combat
            }
        }

        [Fact]
        public void AShotNativeTurnsHostileAndStaysNative() {
            using (var phone = new Phone()) {
                AwayTeamServer server = Host(phone);
                var native = new EnemyObject(5, EnemyObject.TORGOTH, true);
                // Fires 10 at the native. The asserts require the shot to make it hostile and mark
                // it as shot, while it stays native.
                server.BlasterFired(10, native, 1);
                Assert.True(native.IsHostile());
                Assert.True(native.IsNative());
                Assert.True(native.IsNativeShot());
                Assert.True(native.IsMelee());   // a shot Torgoth closes in
            }
        }

        [Fact]
        public void AMeleeEnemyIsStillMeleeOnTheJoinersMap() {
            using (var phone = new Phone()) {
                Host(phone);
                var torgoth = new EnemyObject(5, EnemyObject.TORGOTH, false);
                Assert.True(torgoth.IsMelee());

                // Serializes with index 0, then splits the bytes the way a receiver does: the
                // header from the full buffer, and the payload from the bytes after HEADER_LENGTH.
                byte[] sent = new GameObjectPacket(0, torgoth).ToByteArray();
                var packet = (GameObjectPacket)AwayTeamPacket.ParsePacket(sent);
                packet.ParsePayload(sent[AwayTeamPacket.HEADER_LENGTH..]);
                // Builds a fresh object from the payload, as for the first map a joiner receives.
                var rebuilt = (EnemyObject)packet.ParsePacket(0);
                Assert.True(rebuilt.IsMelee());
                // Applies the same packet to an object that already exists, which must not clear
                // the melee flag set when the object was built.
                packet.UpdatePacket(rebuilt);   // the next map update
                Assert.True(rebuilt.IsMelee());
            }
        }

        [Fact]
        public void AnAllyOrderedToATargetThatWentOutOfReachStopsFollowingTheOrder() {
            using (var phone = new Phone()) {
                AwayTeamServer server = Host(phone);
                var ally = new EnemyObject(5, EnemyObject.TERRAN, false);
                var enemy = new EnemyObject(5, EnemyObject.KRALIEN, false);
                // Angles 0 and 180 put the two on opposite sides of the player, at 5 m and 20 m,
                // so they are 25 m apart.
                ally.SetLocation(0, 5);
                enemy.SetLocation(180, 20);
                server.CommsMessageSent(5, ally, enemy);   // the Leader's "move to"
                Assert.True(ally.IsFollowingOrders());

                Assert.Null(ally.GetLastTarget());   // 25 m away: dropped before the ally fires
                // One 0.1 s step with no other objects around. The ally must find its ordered
                // target out of reach and drop the order.
                ally.Move(0.1f, new List<AwayTeamObject>(), 0);
                Assert.False(ally.IsFollowingOrders());
            }
        }

        /// <summary>
        /// Hosts with the host screen's defaults. The game current after the start tap is the
        /// server.
        /// </summary>
        private static AwayTeamServer Host(Phone phone) {
            phone.Start<HostActivity>();
            phone.Tap(Resource.Id.startButton);
            return (AwayTeamServer)AwayTeamGame.GetGame();
        }
    }
}
