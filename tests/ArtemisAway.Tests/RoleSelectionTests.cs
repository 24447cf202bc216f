/*
 * Drives a hosted game's role screen with a joining client beside it. It checks that a role the
 * joiner claims is locked on the host, that the host opening its game screen sends its own role to
 * the joiner, and that leaving frees both roles.
 */
using Android.App;
using Android.Widget;
using Xunit;

namespace ArtemisAway.Tests {
    public class RoleSelectionTests {
        [Fact]
        public void AJoinersRoleIsTakenOnTheHostUntilItLeavesAndTheHostsRoleOpensItsGameScreen() {
            using (var phone = new Phone()) {
                phone.Start<HostActivity>();
                phone.Tap(Resource.Id.startButton);
                Assert.IsType<RoleActivity>(phone.Current);
                var scout = phone.View<Button>(Resource.Id.scoutButton);
                var leader = phone.View<Button>(Resource.Id.leaderButton);
                Assert.True(scout.Enabled);

                using (var joiner = Joiner.Connect(phone)) {
                    joiner.SkipGreeting();
                    joiner.Send(new SetRolePacket(0, AwayTeamGame.SCOUT));
                    // The joiner's packet is handled asynchronously, so the test polls until the
                    // host disables the button.
                    Assert.True(phone.WaitFor(() => !scout.Enabled));
                    Assert.Equal("Scout - Taken", scout.Text);

                    phone.Tap(Resource.Id.leaderButton);
                    Assert.IsType<GameActivity>(phone.Current);
                    // the joiner hears that Leader is taken, and sees its own role as 2
                    Assert.Equal(new byte[] { 1, 2, 0, 0, 0 }, Assert.IsType<RoleStatusPacket>(joiner.Receive()).GetStatus());

                    // A role of -1 gives the Scout role back.
                    joiner.Send(new SetRolePacket(0, -1));
                    Assert.True(phone.WaitFor(() => AwayTeamGame.GetGame().IsRoleAvailable(AwayTeamGame.SCOUT)));
                    // Backing out of the game screen leaves the host's Leader role, so both
                    // buttons are expected to be enabled again.
                    ActivityThread.Back();
                    ActivityThread.RunPending();
                    Assert.IsType<RoleActivity>(phone.Current);
                    Assert.True(scout.Enabled);
                    Assert.True(leader.Enabled);
                }
            }
        }
    }
}
