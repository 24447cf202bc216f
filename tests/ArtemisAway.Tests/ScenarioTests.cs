/*
 * Runs the shipboard plague scenario against a Kralien crew until its timer ends, then checks how
 * the score counts the outcome.
 */
using Android.App;
using Android.Widget;
using Xunit;

namespace ArtemisAway.Tests {
    public class ScenarioTests {
        [Fact]
        public void PlagueOnAKralienShipTimesOutWithItsInfectedCountedAsLosses() {
            using (var phone = new Phone()) {
                phone.Start<HostActivity>();
                phone.Tap(Resource.Id.jobButton);   // Plague, shipboard
                phone.View<Spinner>(Resource.Id.raceSpinner).SetSelection(EnemyObject.KRALIEN);
                // Lets the spinner's selection be handled before the game is started.
                ActivityThread.RunPending();
                phone.Tap(Resource.Id.startButton);
                phone.Tap(Resource.Id.doctorButton);
                AwayTeamScore score = AwayTeamGame.GetScore(phone.Current);
                Assert.Equal(300, score.GetTimer());

                // ExtendTimer takes a change, so 1 - 300 = -299 leaves one second.
                score.ExtendTimer(1 - score.GetTimer());   // the plague's five minutes are up in a second
                // The game is expected to stop on its own once the timer runs out.
                Assert.True(phone.WaitFor(() => !score.IsGameRunning()));
                Assert.Equal(score.GetEnemies(), score.GetFriendlyKills());
                Assert.Equal(0, score.GetEnemyKills());
            }
        }
    }
}
