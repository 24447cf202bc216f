/*
 * Plays each role's game screen by touching fixed screen coordinates on a simulated phone that
 * hosts the game. After each touch, the tests check the shared AwayTeamGame, its score or the view
 * that the touch changed. StartGame picks the role (and optionally a scenario button first) and
 * opens its GameActivity. The touch positions follow the layout described in the class comment, so
 * moving a control means changing its coordinates here. Many tests move a map object to angle 0 so
 * that CENTRE_X, CENTRE_Y lands on it, and they poll with phone.WaitFor wherever the game thread,
 * not the touch, changes the state.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Android.App;
using Android.Hardware;
using Android.Views;
using Android.Widget;
using SkiaSharp;
using Xunit;

namespace ArtemisAway.Tests {
    /**
     * The game screen of each role, played through its touches on a 1080x1920 phone that hosts the game
     * (Elimination, the host's defaults). Positions follow the views' layout: gridx = 108, the control area
     * starts at y = 1080, the radar's centre (the player) is at (540, 864).
     */
    public class GameScreenTests {
        /// <summary>
        /// Every test that places an object at angle 0 and 0.1 m touches this point to reach it.
        /// </summary>
        internal const float CENTRE_X = 540, CENTRE_Y = 861;     // an object 0.1 m away is drawn here

        [Fact]
        public void LeaderTakesCover() {
            using (var phone = new Phone()) {
                GameActivity screen = phone.StartGame(Resource.Id.leaderButton);
                AwayTeamGame game = AwayTeamGame.GetGame();

                // Touches the middle of the control area. Cover is polled rather than read at
                // once, because the touch need not set it synchronously.
                Phone.Touch(screen, 540, 1323);   // Take Cover
                Assert.True(phone.WaitFor(() => game.IsBehindCover()));
            }
        }

        [Fact]
        public void LeaderReadsAMessageWithoutASpaceOnTwoLines() {
            using (var phone = new Phone()) {
                GameActivity screen = phone.StartGame(Resource.Id.leaderButton);
                var leader = (LeaderView)screen.ContentView;
                // The first word is too long to fit on line one together with the "SHIP: " prefix,
                // so the break must fall at the hyphen, which moves to line two.
                leader.AddMessage(LeaderView.COMMUNICATOR_SHIP, "Communications-relay restored");
                Message message = leader.GetMessages().Last();
                Assert.Equal("SHIP: Communications", message.GetLineOne());
                Assert.Equal("-relay restored", message.GetLineTwo());
            }
        }

        [Fact]
        public void AJoinersLeaderHailingTheShipBeforeTheScenarioArrivesHasNoOrders() {
            using (var phone = new Phone())
            using (var server = RawServer.Join(phone)) {
                // Greets the phone as a host would, with a mismatching version and a role status
                // whose second entry is taken, but sends no scenario.
                server.Send(new WelcomePacket("Welcome"), new VersionPacket("0.0"), new RoleStatusPacket(0, new byte[] { 0, 1, 0, 0, 0 }, -1));
                // The disabled Scout button shows that the role status has been applied.
                Assert.True(phone.WaitFor(() => phone.Current is RoleActivity && !phone.View<Button>(Resource.Id.scoutButton).Enabled));
                // Heading 0, so the wait below can tell when the screen has drawn a frame at that
                // heading.
                SensorManager.SetHeading(0);
                phone.Tap(Resource.Id.leaderButton);
                var screen = (GameActivity)phone.Current;
                server.Send(new PausePacket(false));   // the host plays; its scenario is still on the way
                // Both the unpause and a drawn frame are waited for before Mission is touched.
                Assert.True(phone.WaitFor(() => !AwayTeamGame.GetGame().IsPaused() && Phone.IsHeading(screen, 0)));

                Phone.Touch(screen, 135, 1177);   // Mission
                Message message = ((LeaderView)screen.ContentView).GetMessages().Last();
                // With no scenario received, the ship's reply starts with its no-orders text.
                Assert.Equal("SHIP: No further", message.GetLineOne());
            }
        }

        [Fact]
        public void HeadingReadsTheSameWhereACommaSeparatesDecimals() {
            using (var phone = new Phone()) {
                GameActivity screen = phone.StartGame(Resource.Id.leaderButton);
                AwayTeamGame.GetGame().SetPaused(true);   // nothing moves between the two frames
                // A heading with two decimals checks that the readout's rounding and decimal
                // separator do not depend on culture.
                SensorManager.SetHeading(12.45f);
                Assert.True(phone.WaitFor(() => Phone.IsHeading(screen, 12.45f)));
                string[] frames = { Path.GetTempFileName(), Path.GetTempFileName() };
                try {
                    for (int i = 0; i < 2; i++) {
                        // Frame 0 is drawn with the invariant culture and frame 1 with German,
                        // whose decimal separator is a comma. This default applies to every thread
                        // that has not set its own culture.
                        CultureInfo.DefaultThreadCurrentCulture = i == 0 ? CultureInfo.InvariantCulture : new CultureInfo("de-DE");
                        Thread.Sleep(1000);   // the game screen draws in that culture
                        // Asserting the save means a failed save cannot pass as matching pixels.
                        Assert.True(ActivityThread.SaveFrame(frames[i]));
                    }
                } finally {
                    // Null restores the system culture for the tests that follow, even when a save
                    // or an assert throws.
                    CultureInfo.DefaultThreadCurrentCulture = null;
                }
                // the readout at the top of the radar: | 012.4 |
                using (SKBitmap invariant = SKBitmap.Decode(frames[0]), comma = SKBitmap.Decode(frames[1])) {
                    // Compares a 300 x 60 px strip across the top middle of the screen pixel by
                    // pixel, so a comma in place of a point in the readout fails the test.
                    for (int x = 400; x < 700; x++) {
                        for (int y = 0; y < 60; y++) {
                            Assert.Equal(invariant.GetPixel(x, y), comma.GetPixel(x, y));
                        }
                    }
                }
            }
        }

        [Fact]
        public void ScoutScansTheObjectItSelected() {
            using (var phone = new Phone()) {
                GameActivity screen = phone.StartGame(Resource.Id.scoutButton);
                AwayTeamObject cover = AwayTeamGame.GetGame().GetMapObject(0);
                // At angle 0 and 0.1 m, the cover object sits under CENTRE_X, CENTRE_Y.
                cover.SetLocation(0, 0.1f);
                Assert.Equal(0, cover.GetScanLevel());

                Phone.Touch(screen, CENTRE_X, CENTRE_Y);   // selects it on the radar
                Phone.Touch(screen, 880, 1491);            // Scan: takes 3 s
                // Polled, because the scan finishes only after its 3 s.
                Assert.True(phone.WaitFor(() => cover.GetScanLevel() == 1));
            }
        }

        [Fact]
        public void MarineFiresAtTheEnemyAhead() {
            using (var phone = new Phone()) {
                GameActivity screen = phone.StartGame(Resource.Id.marineButton);
                // The first object after the cover. IsType fails the test if the host's map put
                // something other than an enemy there.
                AwayTeamObject enemy = AwayTeamGame.GetGame().GetMapObject(AwayTeamGame.NON_COVER_INDEX);
                Assert.IsType<EnemyObject>(enemy);
                // 4 m straight ahead, where the Fire touch aims.
                enemy.SetLocation(0, 4);
                float hitPoints = enemy.GetHitPoints();

                Phone.Touch(screen, 540, 1323);   // Fire
                // Read at once, with no wait, so the shot must lower the hit points within the
                // touch itself.
                Assert.True(enemy.GetHitPoints() < hitPoints);
            }
        }

        [Fact]
        public void DoctorBoostsAWoundedTeammate() {
            using (var phone = new Phone()) {
                GameActivity screen = phone.StartGame(Resource.Id.doctorButton);
                AwayTeamGame game = AwayTeamGame.GetGame();
                // The Marine starts at 60, and the single hypo below must bring it to 100.
                game.SetHitPoints(60, AwayTeamGame.MARINE);   // a Marine has joined, wounded

                Phone.Touch(screen, 540, 1155);   // the Marine
                Phone.Touch(screen, 210, 1600);   // Boosts
                Phone.Touch(screen, 200, 1323);   // Hypo
                Assert.Equal(100, game.GetHitPoints(AwayTeamGame.MARINE));
            }
        }

        [Fact]
        public void DoctorTestsTheCureOnATeammateAgainAfterItFailed() {
            using (var phone = new Phone()) {
                // The job button picks the scenario before the role's game starts.
                GameActivity screen = phone.StartGame(Resource.Id.doctorButton, Resource.Id.jobButton);   // Plague
                var doctor = (DoctorView)screen.ContentView;
                AwayTeamScore score = AwayTeamGame.GetScore(screen);
                AwayTeamGame.GetGame().SetHitPoints(60, AwayTeamGame.MARINE);   // a Marine has joined
                score.SetScenarioStep(0);   // the first test of a cure fails

                Phone.Touch(screen, 540, 1155);   // the Marine
                Phone.Touch(screen, 210, 1820);   // Cure
                // Two rounds, each loading the cure serum and setting state 2 before the hypo.
                // Step 0 makes the first test fail, so only the second round can leave state 3.
                for (int test = 0; test < 2; test++) {
                    doctor.AddHypo(DoctorView.CURE_HYPO);   // the Cure Synthesizer's serum
                    // Setting state 2 again in the second round means the final 3 comes from the
                    // last hypo alone.
                    score.SetScenarioState(2);
                    Phone.Touch(screen, 200, 1323);   // Hypo
                }
                Assert.Equal(3, score.GetScenarioState());   // the second test cured the Marine
            }
        }

        [Fact]
        public void TechnicianReroutesANodeOfTheRepairGrid() {
            using (var phone = new Phone()) {
                GameActivity screen = phone.StartGame(Resource.Id.technicianButton);
                AwayTeamGame game = AwayTeamGame.GetGame();
                // The cast fails the test if the last map object is not a console.
                var locker = (ConsoleObject)game.GetMapObject(game.GetMapObjectCount() - 1);   // the resupply locker
                locker.SetLocation(0, 0.1f);
                int frequency = 0;
                // Finds the lowest frequency index whose resistance is 1 or less. For example, if
                // 0 and 1 resist more and 2 does not, frequency is 2.
                while (locker.GetResistance(frequency) > 1) {
                    frequency++;
                }

                Phone.Touch(screen, CENTRE_X, CENTRE_Y);           // selects the locker
                // Frequency buttons start at x = 108 and are 216 px apart, so frequency 2 is
                // touched at x = 108 + 432 = 540.
                Phone.Touch(screen, 108 + 216 * frequency, 1155);  // a frequency it does not resist
                Phone.Touch(screen, 540, 1323);                    // Repair: the radar shows the repair grid
                Phone.Touch(screen, 270, 302);                     // its first node, which leads right
                // Node (0, 0) is the one touched at (270, 302).
                Assert.Equal(NodeState.DOWN, locker.GetNode(0, 0));
            }
        }

        [Fact]
        public void OptionsPanePausesShowsHowToPlayAndEndsTheGame() {
            using (var phone = new Phone()) {
                GameActivity screen = phone.StartGame(Resource.Id.leaderButton);
                AwayTeamGame game = AwayTeamGame.GetGame();
                AwayTeamScore score = AwayTeamGame.GetScore(screen);

                Phone.Touch(screen, 1020, 60);    // the options icon
                // once drawn, the pane hides the system bars
                Assert.True(phone.WaitFor(() => screen.Window.DecorView.SystemUiVisibility != StatusBarVisibility.Visible));
                // The same spot toggles the simulation: Pause, then Resume.
                Phone.Touch(screen, 345, 416);    // Pause Simulation
                Assert.True(game.IsPaused());
                Phone.Touch(screen, 345, 416);    // Resume Simulation
                Assert.False(game.IsPaused());

                Phone.Touch(screen, 300, 761);    // How To Play
                Assert.Equal("How To Play", AlertDialog.Current.Title);
                Assert.True(AlertDialog.Current.Click("OK"));

                Phone.Touch(screen, 345, 567);    // End Simulation
                // Ending the simulation stops the score's game at once, before the score pane
                // shows.
                Assert.False(score.IsGameRunning());
                // End Game, once the score pane shows it
                Assert.True(phone.WaitFor(() => {
                    // Touches End Game on each poll until the screen starts finishing, because the
                    // pane may not be drawn on the first try. Once the screen is finishing, no
                    // further touch is made.
                    if (!screen.IsFinishing) {
                        Phone.Touch(screen, 734, 1773);
                    }
                    return phone.Current is RoleActivity;
                }));
                Assert.True(score.IsGameRunning());   // cleared for the next game
            }
        }

        [Fact]
        public void GameIsOverWhenNoHostileEnemyIsLeft() {
            using (var phone = new Phone()) {
                phone.StartGame(Resource.Id.marineButton);
                AwayTeamGame game = AwayTeamGame.GetGame();
                // Starts after the cover objects and lowers only hostile enemies, so allies and
                // natives are left standing.
                for (int i = AwayTeamGame.NON_COVER_INDEX; i < game.GetMapObjectCount(); i++) {
                    if (game.GetMapObject(i) is EnemyObject enemy && enemy.IsHostile()) {
                        enemy.SetHitPoints(0);
                    }
                }
                // phone.Current is read again on each poll, so the score comes from whichever
                // screen is current when the game ends.
                Assert.True(phone.WaitFor(() => !AwayTeamGame.GetScore(phone.Current).IsGameRunning()));
            }
        }

        [Fact]
        public void DestroyedEnemyIsGoneFromTheRadar() {
            using (var phone = new Phone()) {
                GameActivity screen = phone.StartGame(Resource.Id.leaderButton);
                AwayTeamObject enemy = AwayTeamGame.GetGame().GetMapObject(AwayTeamGame.NON_COVER_INDEX);
                enemy.SetLocation(0, 0.1f);
                // The first touch selects the enemy, as the assert confirms.
                Phone.Touch(screen, CENTRE_X, CENTRE_Y);
                Assert.True(enemy.IsSelected());

                // NaN hit points mark the enemy as destroyed for this test. A touch at the same
                // spot must then leave it unselected.
                enemy.SetHitPoints(float.NaN);
                Phone.Touch(screen, CENTRE_X, CENTRE_Y);   // where it stood
                Assert.False(enemy.IsSelected());
            }
        }

        [Fact]
        public void LeavingTheGameScreenStopsItsThread() {
            using (var phone = new Phone()) {
                GameActivity screen = phone.StartGame(Resource.Id.scoutButton);
                // Reads the view's private gameThread field by reflection, so renaming that field
                // breaks this test.
                var thread = (Thread)typeof(AwayTeamView).GetField("gameThread", BindingFlags.NonPublic | BindingFlags.Instance)
                    .GetValue(screen.ContentView);
                Assert.True(thread.IsAlive);

                // Back is only queued. RunPending runs it, together with the screen's teardown,
                // which must have ended the thread before IsAlive is read.
                ActivityThread.Back();
                ActivityThread.RunPending();
                Assert.IsType<RoleActivity>(phone.Current);
                Assert.False(thread.IsAlive);
            }
        }
    }
}
