using System;
using System.Reflection;
using System.Threading;
using Android.App;
using Android.Hardware;
using Android.Views;
using Xunit;

namespace ArtemisAway.Tests {
    /**
     * The game screen of each role, played through its touches on a 1080x1920 phone that hosts the game
     * (Elimination, the host's defaults). Positions follow the views' layout: gridx = 108, the control area
     * starts at y = 1080, the radar's centre (the player) is at (540, 864).
     */
    public class GameScreenTests {
        private const float CENTRE_X = 540, CENTRE_Y = 861;     // an object 0.1 m away is drawn here

        [Fact]
        public void LeaderTakesCover() {
            using (var phone = new Phone()) {
                GameActivity screen = phone.StartGame(Resource.Id.leaderButton);
                AwayTeamGame game = AwayTeamGame.GetGame();

                Touch(screen, 540, 1323);   // Take Cover
                Assert.True(phone.WaitFor(() => game.IsBehindCover()));
            }
        }

        [Fact]
        public void ScoutScansTheObjectItSelected() {
            using (var phone = new Phone()) {
                GameActivity screen = phone.StartGame(Resource.Id.scoutButton);
                AwayTeamObject cover = AwayTeamGame.GetGame().GetMapObject(0);
                cover.SetLocation(0, 0.1f);
                Assert.Equal(0, cover.GetScanLevel());

                Touch(screen, CENTRE_X, CENTRE_Y);   // selects it on the radar
                Touch(screen, 880, 1491);            // Scan: takes 3 s
                Assert.True(phone.WaitFor(() => cover.GetScanLevel() == 1));
            }
        }

        [Fact]
        public void MarineFiresAtTheEnemyAhead() {
            using (var phone = new Phone()) {
                GameActivity screen = phone.StartGame(Resource.Id.marineButton);
                AwayTeamObject enemy = AwayTeamGame.GetGame().GetMapObject(AwayTeamGame.NON_COVER_INDEX);
                Assert.IsType<EnemyObject>(enemy);
                enemy.SetLocation(0, 4);
                float hitPoints = enemy.GetHitPoints();

                Touch(screen, 540, 1323);   // Fire
                Assert.True(enemy.GetHitPoints() < hitPoints);
            }
        }

        [Fact]
        public void DoctorBoostsAWoundedTeammate() {
            using (var phone = new Phone()) {
                GameActivity screen = phone.StartGame(Resource.Id.doctorButton);
                AwayTeamGame game = AwayTeamGame.GetGame();
                game.SetHitPoints(60, AwayTeamGame.MARINE);   // a Marine has joined, wounded

                Touch(screen, 540, 1155);   // the Marine
                Touch(screen, 210, 1600);   // Boosts
                Touch(screen, 200, 1323);   // Hypo
                Assert.Equal(100, game.GetHitPoints(AwayTeamGame.MARINE));
            }
        }

        [Fact]
        public void TechnicianReroutesANodeOfTheRepairGrid() {
            using (var phone = new Phone()) {
                GameActivity screen = phone.StartGame(Resource.Id.technicianButton);
                AwayTeamGame game = AwayTeamGame.GetGame();
                var locker = (ConsoleObject)game.GetMapObject(game.GetMapObjectCount() - 1);   // the resupply locker
                locker.SetLocation(0, 0.1f);
                int frequency = 0;
                while (locker.GetResistance(frequency) > 1) {
                    frequency++;
                }

                Touch(screen, CENTRE_X, CENTRE_Y);           // selects the locker
                Touch(screen, 108 + 216 * frequency, 1155);  // a frequency it does not resist
                Touch(screen, 540, 1323);                    // Repair: the radar shows the repair grid
                Touch(screen, 270, 302);                     // its first node, which leads right
                Assert.Equal(NodeState.DOWN, locker.GetNode(0, 0));
            }
        }

        [Fact]
        public void OptionsPanePausesShowsHowToPlayAndEndsTheGame() {
            using (var phone = new Phone()) {
                GameActivity screen = phone.StartGame(Resource.Id.leaderButton);
                AwayTeamGame game = AwayTeamGame.GetGame();
                AwayTeamScore score = AwayTeamGame.GetScore(screen);

                Touch(screen, 1020, 60);    // the options icon
                // once drawn, the pane hides the system bars
                Assert.True(phone.WaitFor(() => screen.Window.DecorView.SystemUiVisibility != StatusBarVisibility.Visible));
                Touch(screen, 345, 416);    // Pause Simulation
                Assert.True(game.IsPaused());
                Touch(screen, 345, 416);    // Resume Simulation
                Assert.False(game.IsPaused());

                Touch(screen, 300, 761);    // How To Play
                Assert.Equal("How To Play", AlertDialog.Current.Title);
                Assert.True(AlertDialog.Current.Click("OK"));

                Touch(screen, 345, 567);    // End Simulation
                Assert.False(score.IsGameRunning());
                // End Game, once the score pane shows it
                Assert.True(phone.WaitFor(() => {
                    if (!screen.IsFinishing) {
                        Touch(screen, 734, 1773);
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
                for (int i = AwayTeamGame.NON_COVER_INDEX; i < game.GetMapObjectCount(); i++) {
                    if (game.GetMapObject(i) is EnemyObject enemy && enemy.IsHostile()) {
                        enemy.SetHitPoints(0);
                    }
                }
                Assert.True(phone.WaitFor(() => !AwayTeamGame.GetScore(phone.Current).IsGameRunning()));
            }
        }

        [Fact]
        public void DestroyedEnemyIsGoneFromTheRadar() {
            using (var phone = new Phone()) {
                GameActivity screen = phone.StartGame(Resource.Id.leaderButton);
                AwayTeamObject enemy = AwayTeamGame.GetGame().GetMapObject(AwayTeamGame.NON_COVER_INDEX);
                enemy.SetLocation(0, 0.1f);
                Touch(screen, CENTRE_X, CENTRE_Y);
                Assert.True(enemy.IsSelected());

                enemy.SetHitPoints(float.NaN);
                Touch(screen, CENTRE_X, CENTRE_Y);   // where it stood
                Assert.False(enemy.IsSelected());
            }
        }

        [Fact]
        public void LeavingTheGameScreenStopsItsThread() {
            using (var phone = new Phone()) {
                GameActivity screen = phone.StartGame(Resource.Id.scoutButton);
                var thread = (Thread)typeof(AwayTeamView).GetField("gameThread", BindingFlags.NonPublic | BindingFlags.Instance)
                    .GetValue(screen.ContentView);
                Assert.True(thread.IsAlive);

                ActivityThread.Back();
                ActivityThread.RunPending();
                Assert.IsType<RoleActivity>(phone.Current);
                Assert.False(thread.IsAlive);
            }
        }

        private static void Touch(GameActivity screen, float x, float y) {
            View view = screen.ContentView;
            view.OnTouchEvent(MotionEvent.Obtain(0, 0, MotionEventActions.Down, x, y, 0));
            view.OnTouchEvent(MotionEvent.Obtain(0, 0, MotionEventActions.Up, x, y, 0));
        }
    }
}
