using Android.Hardware;
using Android.Views;
using Xunit;

namespace ArtemisAway.Tests {
    /**
     * The radar's heading on a 1080x1920 phone hosting the game. The sensor stand-in turns the device to the
     * heading set; the view's heading is what it draws the radar with. Options pane buttons: Magntr (540, 1215),
     * Manual (870, 1215); the options icon is at the top right.
     */
    public class CompassTests {
        [Fact]
        public void RadarFollowsTheSensorsAndTheGyroscopeAloneWithTheMagnetometerOff() {
            using (var phone = new Phone()) {
                GameActivity screen = phone.StartGame(Resource.Id.technicianButton);
                SensorManager.SetHeading(90);
                Assert.True(phone.WaitFor(() => Phone.IsHeading(screen, 90)));

                TapOption(phone, screen, 540, 1215);   // Magntr: off
                SensorManager.SetHeading(-150);        // turning the short way, past south
                // From 90 the short way to -150 is 120 degrees through 180, so the heading wraps
                // from +180 to -180 on the way.
                Assert.True(phone.WaitFor(() => Phone.IsHeading(screen, -150)));
            }
        }

        [Fact]
        public void WithManualOnADragAcrossTheRadarTurnsItInsteadOfTheSensors() {
            using (var phone = new Phone()) {
                GameActivity screen = phone.StartGame(Resource.Id.technicianButton);
                TapOption(phone, screen, 870, 1215);   // Manual

                View view = screen.ContentView;
                // The drag runs from x 300 to 800 at a fixed y: 500 pixels, so 50 degrees.
                view.OnTouchEvent(MotionEvent.Obtain(0, 0, MotionEventActions.Down, 300, 300, 0));
                for (int x = 350; x <= 800; x += 50) {
                    view.OnTouchEvent(MotionEvent.Obtain(0, 0, MotionEventActions.Move, x, 300, 0));
                }
                view.OnTouchEvent(MotionEvent.Obtain(0, 0, MotionEventActions.Up, 800, 300, 0));
                Assert.True(Phone.IsHeading(screen, 50));   // a degree for each 10 pixels

                SensorManager.SetHeading(120);
                // Waits the whole second for any change from 50; the sensors turning to 120 must
                // leave the radar where the drag put it.
                Assert.False(phone.WaitFor(() => !Phone.IsHeading(screen, 50), 1000));
            }
        }

        /** Opens the options pane, taps one of its buttons once the pane is drawn, and closes it. */
        private static void TapOption(Phone phone, GameActivity screen, float x, float y) {
            Phone.Touch(screen, 1020, 60);
            // drawn, the pane hides the system bars
            Assert.True(phone.WaitFor(() => screen.Window.DecorView.SystemUiVisibility != StatusBarVisibility.Visible));
            Phone.Touch(screen, x, y);
            // The same icon closes the pane again before the test goes on.
            Phone.Touch(screen, 1020, 60);
        }
    }
}
