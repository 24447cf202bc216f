// The phone's part for running Artemis Away Team off a device: starts the activity marked MainLauncher on
// the Android stand-in, runs the UI queue on this thread, and relays one command a line from standard input.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Android.App;
using Android.Views;
using Android.Widget;

namespace ArtemisAway.Host {
    public static class Program {
        /// <summary>
        /// Printed for an unknown command and whenever a command's words are missing or not
        /// numbers; the middle dots are only separators in the text.
        /// </summary>
        private const string USAGE = "commands: tap <id|dialog button> · pick <spinner id> <position> · type <id> <text> · "
            + "touch <x> <y> · down <x> <y> · up <x> <y> · drag <x1> <y1> <x2> <y2> · back · heading <degrees> · wifi on|off|noaccess · show · "
            + "screen <file.png> · wait <ms> · quit";

        /// <summary>
        /// Maps each field name of Resource.Id to its value; it is filled in Main before the reader
        /// thread starts, then Find looks names up here and Show looks ids up in the other
        /// direction.
        /// </summary>
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        /// <summary>
        /// Shared by the reader thread and the UI loop in Main: it is set by the "quit" command or
        /// by the end of input, and RunUntil's predicate keeps testing it.
        /// </summary>
        private static volatile bool quit;

        public static int Main(string[] args) {
            // Options are read in pairs, so a last word without a value is ignored; "--size
            // 480x800" gives a width of 480 and a height of 800, while a size without an x throws
            // from the index.
            for (int i = 0; i + 1 < args.Length; i += 2) {
                switch (args[i]) {
                    case "--size":
                        string[] size = args[i + 1].Split('x');
                        ActivityThread.DisplayWidth = int.Parse(size[0]);
                        ActivityThread.DisplayHeight = int.Parse(size[1]);
                        break;
                    case "--address":
                        Android.Net.Wifi.WifiManager.Address = args[i + 1];
                        break;
                    default:
                        Console.Error.WriteLine("options: --size <width>x<height> --address <this machine's address>");
                        return 2;
                }
            }
            // GetValue(null) reads the static fields; the cast assumes that every field of
            // Resource.Id is an int.
            foreach (FieldInfo field in typeof(Resource.Id).GetFields()) {
                ids[field.Name] = (int)field.GetValue(null);
            }
            // First throws if no class in the app's assembly has MainLauncher set; if several do,
            // the first one in GetTypes order is launched.
            Type launcher = typeof(MainActivity).Assembly.GetTypes()
                .First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);

            // Background, so the process can exit while ReadLine is still blocked; it starts only
            // after Launch and the first Report, so the launcher activity is printed before any
            // command runs.
            var reader = new Thread(ReadCommands) { IsBackground = true };
            ActivityThread.Launch(launcher);
            Report();
            reader.Start();
            // This thread becomes the UI thread and runs posted work until quit is true.
            ActivityThread.RunUntil(() => quit, int.MaxValue);
            // leave as a user does: each activity is finished
            while (ActivityThread.Current != null) {
                ActivityThread.Current.Finish();
                // Runs what is queued before Current is read again, so each pass moves on to the
                // next activity, until none is left.
                ActivityThread.RunPending();
            }
            return 0;
        }

        /// <summary>
        /// Runs on the reader thread. A wait sleeps here and never holds up the UI queue; any other
        /// command runs on the UI thread while this thread blocks, so two commands never overlap.
        /// </summary>
        private static void ReadCommands() {
            string line;
            while (!quit && (line = Console.ReadLine()) != null) {
                string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) {
                    continue;
                }
                // "wait 500" sleeps 500 ms while the UI loop keeps running; a "wait" with no
                // number falls through to Run, which prints the usage.
                if (words[0] == "wait" && words.Length == 2) {
                    Thread.Sleep(int.Parse(words[1]));
                    continue;
                }
                var done = new ManualResetEventSlim();
                ActivityThread.Post(() => {
                    Run(words, line.Trim());
                    // what the command posted runs before the next command is read
                    ActivityThread.Post(done.Set);
                });
                done.Wait();
                // Posted after done is set, so an activity change caused by the command is printed
                // after the command's own output.
                ActivityThread.Post(Report);
            }
            // Input that ends also ends the run; the empty post gives the UI loop something to
            // run, so it checks quit again.
            quit = true;
            ActivityThread.Post(() => { });
        }

        /// <summary>
        /// The activity that Report last printed; Report runs only on the UI thread, or in Main
        /// before the reader starts.
        /// </summary>
        private static Activity shown;

        /** Says which activity is on screen when it changes. */
        private static void Report() {
            if (ActivityThread.Current != shown) {
                shown = ActivityThread.Current;
                Console.WriteLine("activity: " + (shown == null ? "none" : shown.GetType().Name));
            }
        }

        /// <summary>
        /// words is the split line, while line is the whole trimmed line, used where an argument
        /// may hold spaces: a dialog button label or typed text.
        /// </summary>
        private static void Run(string[] words, string line) {
            // The filters below turn missing words and bad numbers into the usage text, and
            // ArgumentExceptions from Find or Finger into their message; when any stack frame
            // belongs to the app's assembly, the filter is false and the exception leaves the UI
            // loop.
            try {
                switch (words[0]) {
                    case "tap": Tap(line.Substring(4).Trim()); break;
                    case "pick": Find<Spinner>(words[1]).SetSelection(int.Parse(words[2])); break;
                    // Keeps everything after the id, inner spaces included: "type field a b" sets
                    // "a b", and "type field" alone clears the text.
                    case "type": Find<EditText>(words[1]).Text = words.Length > 2 ? line.Substring(line.IndexOf(words[1]) + words[1].Length).Trim() : ""; break;
                    case "touch": Touch(float.Parse(words[1]), float.Parse(words[2])); break;
                    case "down": Finger(MotionEventActions.Down, float.Parse(words[1]), float.Parse(words[2])); break;
                    case "up": Finger(MotionEventActions.Up, float.Parse(words[1]), float.Parse(words[2])); break;
                    case "drag": Drag(float.Parse(words[1]), float.Parse(words[2]), float.Parse(words[3]), float.Parse(words[4])); break;
                    case "back": ActivityThread.Back(); break;
                    case "heading": Android.Hardware.SensorManager.SetHeading(float.Parse(words[1])); break;
                    // The guard sends any other wifi argument to the usage text: on gives (true,
                    // true), noaccess gives (true, false) and off gives (false, false).
                    case "wifi" when new[] { "on", "off", "noaccess" }.Contains(words[1]): Xamarin.Essentials.Connectivity.SetWiFi(words[1] != "off", words[1] == "on"); break;
                    case "show": Show(); break;
                    case "screen": Console.WriteLine(ActivityThread.SaveFrame(words[1]) ? "saved " + words[1] : "no frame to save"); break;
                    // Only the flag is set; the reader loop tests it once done is signalled, and
                    // RunUntil sees it too.
                    case "quit": quit = true; break;
                    default: Console.WriteLine(USAGE); break;
                }
            } catch (IndexOutOfRangeException e) when (!ThrownInTheApp(e)) {
                Console.WriteLine(USAGE);
            } catch (FormatException e) when (!ThrownInTheApp(e)) {
                Console.WriteLine(USAGE);
            } catch (ArgumentException e) when (!ThrownInTheApp(e)) {
                Console.WriteLine(e.Message);
            }
        }

        /** Whether the app's own code was running: what it throws goes on, as on a device, where it stops the app. */
        private static bool ThrownInTheApp(Exception e) {
            // Any frame from the app's assembly counts, even one deep beneath host code; GetMethod
            // can give null for some frames, hence the null checks.
            return new System.Diagnostics.StackTrace(e).GetFrames().Any(frame => frame.GetMethod()?.DeclaringType?.Assembly == typeof(MainActivity).Assembly);
        }

        /// <summary>
        /// While a dialog is open it takes every tap: the name is then a button label, not a view
        /// id.
        /// </summary>
        private static void Tap(string name) {
            AlertDialog dialog = AlertDialog.Current;
            if (dialog != null) {
                if (!dialog.Click(name)) {
                    Console.WriteLine("the dialog has the buttons: " + string.Join(", ", dialog.Buttons));
                }
                return;
            }
            View view = Find<View>(name);
            // A hidden or gone view is also reported as "not enabled".
            if (!view.Enabled || view.Visibility != ViewStates.Visible) {
                Console.WriteLine(name + " is not enabled");
                return;
            }
            view.PerformClick();
        }

        private static void Touch(float x, float y) {
            Finger(MotionEventActions.Down, x, y);
            Finger(MotionEventActions.Up, x, y);
        }

        /// <summary>
        /// Down at the start, ten evenly spaced Moves ending exactly at the end point, then Up;
        /// dragging from (0, 0) to (100, 0) moves through x = 10, 20, … 100.
        /// </summary>
        private static void Drag(float x1, float y1, float x2, float y2) {
            const int steps = 10;
            Finger(MotionEventActions.Down, x1, y1);
            for (int i = 1; i <= steps; i++) {
                Finger(MotionEventActions.Move, x1 + (x2 - x1) * i / steps, y1 + (y2 - y1) * i / steps);
            }
            Finger(MotionEventActions.Up, x2, y2);
        }

        /** One touch event on the game screen. */
        private static void Finger(MotionEventActions action, float x, float y) {
            // Only the root content view is tested, and the event goes to it directly, with no hit
            // testing.
            View view = ActivityThread.Current?.ContentView;
            if (!(view is SurfaceView)) {
                throw new ArgumentException("touch and drag are for the game screen");
            }
            // Down time and event time are both 0, so only the action and position tell events
            // apart.
            view.OnTouchEvent(MotionEvent.Obtain(0, 0, action, x, y, 0));
        }

        private static T Find<T>(string name) where T : View {
            int id;
            View view = null;
            // An unknown name, a view missing from this screen and a view of another kind all give
            // the same exception.
            if (ids.TryGetValue(name, out id)) {
                view = ActivityThread.Current?.FindViewById(id);
            }
            if (!(view is T)) {
                throw new ArgumentException("no " + typeof(T).Name + " " + name + " on this screen");
            }
            return (T)view;
        }

        /** Prints the current activity's views: id, kind, text and state. */
        private static void Show() {
            Activity activity = ActivityThread.Current;
            Console.WriteLine("activity: " + activity?.GetType().Name);
            if (activity?.ContentView == null) {
                return;
            }
            foreach (View view in activity.ContentView.FindAll<View>()) {
                // Views with no id are skipped, except text views, which are listed with "-" as
                // their name.
                if (view.Id == -1 && !(view is TextView)) {
                    continue;
                }
                // Finds the first name with this id; when none has it, the default pair's Key is
                // null, which gives "-".
                string name = ids.FirstOrDefault(pair => pair.Value == view.Id).Key ?? "-";
                string state = view.Enabled ? "" : " disabled";
                if (view.Visibility != ViewStates.Visible) {
                    state += " " + view.Visibility.ToString().ToLowerInvariant();
                }
                if (view is CompoundButton button) {
                    state += button.Checked ? " checked" : " unchecked";
                }
                string text = view is TextView textView ? " \"" + textView.Text + "\"" : "";
                // A spinner's line shows the selected position and item, then every item of its
                // adapter.
                if (view is Spinner spinner) {
                    var items = new List<string>();
                    for (int i = 0; i < spinner.Adapter.Count; i++) {
                        items.Add(spinner.GetItemAtPosition(i).ToString());
                    }
                    text = " [" + spinner.SelectedItemPosition + ": " + spinner.SelectedItem + "] of " + string.Join(" | ", items);
                }
                Console.WriteLine("  " + name + " " + view.GetType().Name + state + text);
            }
            if (AlertDialog.Current != null) {
                Console.WriteLine("dialog: " + AlertDialog.Current.Title + " [" + string.Join(", ", AlertDialog.Current.Buttons) + "]");
            }
        }
    }
}
