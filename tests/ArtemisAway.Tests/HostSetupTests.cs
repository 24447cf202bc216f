/*
 * Drives the host setup screen and the start of hosting on a simulated phone. The tests check that
 * the address view follows the WiFi state and that the help text follows each scenario, movement
 * and terrain choice. They also check that Start opens role selection, and that hosting comes back
 * up listening after backing out to the menu and losing the WiFi. A final test starts each
 * scenario in turn and checks that its map holds a fixed sequence of allies, enemies and consoles
 * after the cover objects.
 */
using System.Collections.Generic;
using Android.App;
using Android.Views;
using Android.Widget;
using Xunit;

namespace ArtemisAway.Tests {
    /// <summary>
    /// The tests share no fields: each builds its own Phone and disposes it when done.
    /// </summary>
    public class HostSetupTests {
        [Fact]
        public void HelpFollowsTheChoicesStartOpensRoleSelectionAndHostingAgainWorks() {
            using (var phone = new Phone()) {
                phone.Start<MainActivity>();
                phone.Tap(Resource.Id.hostButton);
                var host = (HostActivity)phone.Current;
                var help = phone.View<TextView>(Resource.Id.helpTextView);
                // With WiFi up, the address view shows the loopback address. Joining WiFi without
                // network access swaps it for the no-WiFi message.
                Assert.Equal("127.0.0.1", phone.View<TextView>(Resource.Id.addressTextView).Text);
                Xamarin.Essentials.Connectivity.SetWiFi(true, false);   // joined, without network access
                Assert.Equal(host.Resources.GetString(Resource.String.no_wifi_message), phone.View<TextView>(Resource.Id.addressTextView).Text);
                // WiFi with network is restored, so the steps below, including Start, run online.
                Xamarin.Essentials.Connectivity.SetWiFi(true, true);

                // The Job scenario's help holds its general text, the second sandbox entry and,
                // last, its required role.
                phone.Tap(Resource.Id.jobButton);
                Assert.StartsWith(host.Resources.GetString(Resource.String.sandbox_help), help.Text);
                Assert.Contains(host.Resources.GetStringArray(Resource.Array.sandbox_array)[1], help.Text);
                Assert.EndsWith("Required Roles - Doctor", help.Text);

                // RunPending lets the spinner's selection callback run before the help text is
                // read.
                phone.View<Spinner>(Resource.Id.moveSpinner).SetSelection(1);
                ActivityThread.RunPending();
                Assert.Contains(host.Resources.GetString(Resource.String.hover_pads_help), help.Text);

                phone.View<Spinner>(Resource.Id.terrainSpinner).SetSelection(1);
                ActivityThread.RunPending();
                Assert.Contains(host.Resources.GetString(Resource.String.planetary_help), help.Text);
                // Planetary terrain hides the race spinner.
                Assert.Equal(ViewStates.Invisible, phone.View<Spinner>(Resource.Id.raceSpinner).Visibility);

                // The AT choice replaces the whole help with its message and disables Start.
                phone.Tap(Resource.Id.atButton);
                Assert.Equal(host.Resources.GetString(Resource.String.at_message), help.Text);
                Assert.False(phone.View<Button>(Resource.Id.startButton).Enabled);

                // Choosing Evan shows the challenge help and enables Start again.
                phone.Tap(Resource.Id.evanButton);
                Assert.StartsWith(host.Resources.GetString(Resource.String.challenge_help), help.Text);
                phone.Tap(Resource.Id.startButton);
                Assert.True(phone.WaitFor(() => phone.Current is RoleActivity));

                // Two backs: from role selection to host setup, then from host setup to the main
                // menu.
                for (int i = 0; i < 2; i++) {
                    ActivityThread.Back();
                    ActivityThread.RunPending();
                }
                Assert.IsType<MainActivity>(phone.Current);
                // the WiFi drops and comes back while the menu shows: the server left behind stays down
                Xamarin.Essentials.Connectivity.SetWiFi(false, false);
                Xamarin.Essentials.Connectivity.SetWiFi(true, true);
                phone.Tap(Resource.Id.hostButton);
                Assert.IsType<HostActivity>(phone.Current);
                // Hosting again must get a server listening. This is polled, since the listener
                // comes up asynchronously.
                Assert.True(phone.WaitFor(() => ((AwayTeamServer)AwayTeamGame.GetGame()).IsListening()));
            }
        }

        [Fact]
        public void HostingWhileAJoinersGameIsCurrentHostsItsOwnGame() {
            using (var phone = new Phone()) {
                phone.Start<MainActivity>();
                // A joiner's client is made the current game first. Tapping Host must replace it
                // with a server.
                AwayTeamGame.SetGame(new AwayTeamClient("127.0.0.1", AwayTeamGame.SERVER_SOCKET_PORT, Application.Context));
                phone.Tap(Resource.Id.hostButton);
                Assert.IsType<AwayTeamServer>(AwayTeamGame.GetGame());
                phone.Tap(Resource.Id.startButton);
                Assert.IsType<RoleActivity>(phone.Current);
            }
        }

        [Fact]
        public void StartBuildsEachScenariosMap() {
            // difficulty 1 on a Terran ship: each scenario's numbers are fixed
            var scenarios = new Dictionary<int, string[]> {
                { Resource.Id.torsafenButton, new[] { "enemy", "enemy", "enemy", "enemy", "enemy", "enemy", "ally", "console 0" } },
                { Resource.Id.jobButton, new[] { "ally", "ally", "ally", "ally", "ally", "ally",
                    "console 0", "console 6", "console 2", "console 3", "console 4", "console 5" } },
                { Resource.Id.evanButton, new[] { "ally", "console 0", "console 11", "console 7", "console 8", "console 9", "console 10" } },
            };
            using (var phone = new Phone()) {
                phone.Start<HostActivity>();
                // Each scenario is chosen, started, checked and backed out of, so the next one
                // starts from the same host screen.
                foreach (var scenario in scenarios) {
                    phone.Tap(scenario.Key);
                    phone.Tap(Resource.Id.startButton);
                    Assert.True(phone.WaitFor(() => phone.Current is RoleActivity));

                    AwayTeamGame game = AwayTeamGame.GetGame();
                    var kinds = new List<string>();
                    for (int i = 0; i < game.GetMapObjectCount(); i++) {
                        AwayTeamObject obj = game.GetMapObject(i);
                        // Every index below NON_COVER_INDEX must hold cover. Only the objects
                        // after them are listed: enemies by hostility, consoles by subtype.
                        if (i < AwayTeamGame.NON_COVER_INDEX) {
                            Assert.IsType<CoverObject>(obj);
                        } else if (obj is EnemyObject enemy) {
                            kinds.Add(enemy.IsHostile() ? "enemy" : "ally");
                        } else {
                            kinds.Add("console " + ((ConsoleObject)obj).GetSubtype());
                        }
                    }
                    // The lists are compared in order, so Evan must give one ally followed by
                    // consoles 0, 11, 7, 8, 9 and 10, exactly in that order.
                    Assert.Equal(scenario.Value, kinds);

                    ActivityThread.Back();
                    ActivityThread.RunPending();
                    Assert.IsType<HostActivity>(phone.Current);
                }
            }
        }
    }
}
