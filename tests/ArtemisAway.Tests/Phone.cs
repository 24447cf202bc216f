using System;
using System.IO;
using System.Reflection;
using Android.App;
using Android.Hardware;
using Android.Views;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ArtemisAway.Tests {
    /** Plays the phone's part for a test: starts activities on the Android stand-in and reads what they show. */
    public sealed class Phone : IDisposable {
        /// <summary>
        /// Captures everything written to Console while this phone is in use, which is where toasts
        /// and dialogs are read from.
        /// </summary>
        private readonly StringWriter shown = new StringWriter();
        /// <summary>
        /// Kept so that Dispose can put the console back for the next test.
        /// </summary>
        private readonly TextWriter console = Console.Out;

        public Phone() {
            // Synchronized because writes may come from threads other than the test's.
            Console.SetOut(TextWriter.Synchronized(shown));
        }

        /** What toasts and dialogs have shown. */
        public string Shown {
            get { return shown.ToString(); }
        }

        public Activity Current {
            get { return ActivityThread.Current; }
        }

        public T Start<T>() where T : Activity {
            return (T)ActivityThread.Launch(typeof(T));
        }

        public T View<T>(int id) where T : View {
            return Current.FindViewById<T>(id);
        }

        public void Tap(int id) {
            View<View>(id).PerformClick();
            // Runs the work the click posted, so the next screen is current before the test reads
            // it.
            ActivityThread.RunPending();
        }

        public bool WaitFor(Func<bool> condition, int timeoutMs = 5000) {
            return ActivityThread.RunUntil(condition, timeoutMs);
        }

        /** Hosts a game of the category, takes the role and waits until its screen is drawn facing north. */
        public GameActivity StartGame(int roleButton, int category = Resource.Id.torsafenButton) {
            // Set before the host starts, so the first frame is already drawn facing north.
            SensorManager.SetHeading(0);
            Start<HostActivity>();
            Tap(category);
            Tap(Resource.Id.startButton);
            Tap(roleButton);
            var screen = (GameActivity)Current;
            // the view takes its heading from the compass when it draws a frame; until then it ignores touches
            Assert.True(WaitFor(() => IsHeading(screen, 0)));
            return screen;
        }

        /** Whether the game screen draws the radar within a degree of the heading. */
        public static bool IsHeading(GameActivity screen, float degrees) {
            // A private method read by name; if it is renamed, GetMethod gives null and Invoke
            // throws.
            MethodInfo heading = typeof(AwayTeamView).GetMethod("GetHeading", BindingFlags.NonPublic | BindingFlags.Instance);
            // Folds the difference into -180 to 180 so headings either side of north compare:
            // 359.5 against 0 gives (899.5 % 360) - 180 = -0.5. The +540 keeps C#'s % positive.
            float off = ((float)heading.Invoke(screen.ContentView, null) - degrees + 540) % 360 - 180;
            return Math.Abs(off) < 1;
        }

        /** A finger on the game screen at (x, y), lifted there. */
        public static void Touch(GameActivity screen, float x, float y) {
            View view = screen.ContentView;
            // Down then Up at the same point, so the view sees a tap and not a drag.
            view.OnTouchEvent(MotionEvent.Obtain(0, 0, MotionEventActions.Down, x, y, 0));
            view.OnTouchEvent(MotionEvent.Obtain(0, 0, MotionEventActions.Up, x, y, 0));
        }

        /** Leaves as a user does, with the back key, so that servers and connections close. */
        public void Dispose() {
            // Backs out of every open activity, so the teardown that each one does on leaving
            // always runs.
            while (Current != null) {
                ActivityThread.Back();
                ActivityThread.RunPending();
            }
            // Wi-Fi is turned back on so the next test starts connected.
            Xamarin.Essentials.Connectivity.SetWiFi(true, true);
            Console.SetOut(console);
        }
    }
}
