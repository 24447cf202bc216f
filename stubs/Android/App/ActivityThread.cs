// Stand-in of the Android API: the phone's part in running activities. It keeps the back stack, runs the
// lifecycles, and holds the one UI queue that RunOnUiThread and MainThread post to and the host drains.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Android.Content;

namespace Android.App {
    public static class ActivityThread {
        private static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        private static readonly List<Activity> stack = new List<Activity>();
        private static Thread uiThread;

        /** The display size in pixels, portrait (a setting of the stand-in). */
        public static int DisplayWidth { get; set; } = 1080;
        public static int DisplayHeight { get; set; } = 1920;

        /** The activity on top of the back stack. */
        public static Activity Current {
            get { lock (stack) { return stack.Count > 0 ? stack[stack.Count - 1] : null; } }
        }

        /** Starts the given activity as the first one; the calling thread becomes the UI thread. */
        public static Activity Launch(Type type) {
            uiThread = Thread.CurrentThread;
            Create(new Intent(Application.Context, type));
            RunPending();
            return Current;
        }

        /** Runs what has been posted to the UI queue, until it is empty. */
        public static void RunPending() {
            Action action;
            while (queue.TryTake(out action)) {
                action();
            }
        }

        /** Runs posted work until the condition holds or the time is up; tells whether it holds. */
        public static bool RunUntil(Func<bool> condition, int timeoutMs) {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition()) {
                Action action;
                int left = (int)(end - DateTime.UtcNow).TotalMilliseconds;
                if (left <= 0) {
                    return false;
                }
                if (queue.TryTake(out action, Math.Min(left, 20))) {
                    action();
                }
            }
            return true;
        }

        public static void Post(Action action) {
            queue.Add(action);
        }

        internal static bool IsUiThread() {
            return Thread.CurrentThread == uiThread;
        }

        internal static void StartActivity(Intent intent) {
            Post(() => Create(intent));
        }

        internal static void Finish(Activity activity) {
            Post(() => {
                bool top;
                lock (stack) {
                    if (!stack.Contains(activity)) {
                        return;
                    }
                    top = activity == stack[stack.Count - 1];
                }
                if (top) {
                    activity.PerformPause();
                }
                lock (stack) {
                    stack.Remove(activity);
                }
                activity.PerformDestroy();
                if (top && Current != null) {
                    Current.PerformRestart();
                }
            });
        }

        /** The back key: the activity on top handles it. */
        public static void Back() {
            Activity current = Current;
            if (current != null) {
                current.OnBackPressed();
            }
        }

        /** Saves the last frame that the current activity's game view posted, as PNG; false when there is none. */
        public static bool SaveFrame(string path) {
            Activity current = Current;
            var view = current?.ContentView as Android.Views.SurfaceView;
            return view != null && view.SaveFrame(path);
        }

        private static void Create(Intent intent) {
            Activity previous = Current;
            if (previous != null) {
                previous.PerformPause();
            }
            var activity = (Activity)Activator.CreateInstance(intent.ActivityType);
            activity.Intent = intent;
            lock (stack) {
                stack.Add(activity);
            }
            activity.PerformCreate();
            // after the first layout each spinner reports its selection, in layout order
            Post(activity.ReportSelections);
        }
    }
}
