// Stand-in of the Android API: activities, their attribute, the application context and AndroidX's compat classes.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace Android.App {
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute {
        public string Label { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
    }

    public class Activity : Context {
        private View content;

        public Intent Intent { get; set; }
        public bool IsFinishing { get; private set; }
        public ScreenOrientation RequestedOrientation { get; set; }
        public Android.Media.Stream VolumeControlStream { get; set; }
        public Window Window { get; } = new Window();

        public IWindowManager WindowManager {
            get { return Android.Views.WindowManager.Instance; }
        }

        internal View ContentView {
            get { return content; }
        }

        protected virtual void OnCreate(Bundle savedInstanceState) {
        }

        protected virtual void OnPostCreate(Bundle savedInstanceState) {
        }

        protected virtual void OnResume() {
        }

        protected virtual void OnPause() {
        }

        protected virtual void OnDestroy() {
        }

        public virtual void OnBackPressed() {
            Finish();
        }

        public void Finish() {
            IsFinishing = true;
            ActivityThread.Finish(this);
        }

        public void SetContentView(int layoutResID) {
            SetContentView(LayoutInflater.Inflate(this, layoutResID));
        }

        /// <summary>
        /// This stub only stores the view and marks it attached; Android also puts it into the
        /// window's view tree.
        /// </summary>
        public void SetContentView(View view) {
            content = view;
            view.Attached = true;
        }

        public View FindViewById(int id) {
            return content?.FindViewById(id);
        }

        public T FindViewById<T>(int id) where T : View {
            return (T)FindViewById(id);
        }

        public void RunOnUiThread(Java.Lang.IRunnable action) {
            RunOnUiThread(action.Run);
        }

        public void RunOnUiThread(Action action) {
            if (ActivityThread.IsUiThread()) {
                action();
            } else {
                ActivityThread.Post(action);
            }
        }

        /// <summary>
        /// OnCreate gets a null bundle and is followed at once by OnPostCreate and OnResume; unlike
        /// Android, this stub has no OnStart step.
        /// </summary>
        internal void PerformCreate() {
            OnCreate(null);
            OnPostCreate(null);
            OnResume();
        }

        internal void PerformPause() {
            OnPause();
        }

        /// <summary>
        /// Only OnResume is called here, where Android calls OnRestart and OnStart first.
        /// </summary>
        internal void PerformRestart() {
            OnResume();
        }

        internal void PerformDestroy() {
            if (content != null) {
                content.Attached = false;
            }
            OnDestroy();
        }

        internal void ReportSelections() {
            if (content != null) {
                foreach (Spinner spinner in content.FindAll<Spinner>()) {
                    spinner.ReportSelection();
                }
            }
        }
    }

    public class Application : Context {
        public static Context Context { get; } = new Application();
    }
}

namespace AndroidX.AppCompat.App {
    public class AppCompatActivity : Android.App.Activity {
    }
}

namespace AndroidX.Core.Content {
    public static class ContextCompat {
        public static int GetColor(Android.Content.Context context, int id) {
            return context.Resources.GetColor(id);
        }

        public static Android.Graphics.Drawables.Drawable GetDrawable(Android.Content.Context context, int id) {
            return context.Resources.GetDrawable(id);
        }
    }
}

namespace Android.OS {
    public class Bundle : Java.Lang.Object {
    }
}
