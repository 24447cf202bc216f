// Stand-in of the Android API: Context, Intent and the dialog click arguments.
using System;
using System.Collections.Generic;
using Android.Content.Res;

namespace Android.Content {
    public abstract class Context : Java.Lang.Object {
        public const string SensorService = "sensor";
        public const string WindowService = "window";
        public const string WifiService = "wifi";

        private static readonly Resources resources = new Resources();

        public virtual Resources Resources {
            get { return resources; }
        }

        public virtual Context ApplicationContext {
            get { return Android.App.Application.Context; }
        }

        /// <summary>
        /// Any other name gives null in this stub, even the name of another Android system service.
        /// </summary>
        public virtual object GetSystemService(string name) {
            switch (name) {
                case SensorService: return new Android.Hardware.SensorManager();
                case WindowService: return Android.Views.WindowManager.Instance;
                case WifiService: return new Android.Net.Wifi.WifiManager();
            }
            return null;
        }

        public virtual void StartActivity(Intent intent) {
            Android.App.ActivityThread.StartActivity(intent);
        }
    }

    public class Intent : Java.Lang.Object {
        private readonly Dictionary<string, object> extras = new Dictionary<string, object>();

        /// <summary>
        /// The context is ignored; only the activity type is kept, with no action or flags.
        /// </summary>
        public Intent(Context context, Type type) {
            ActivityType = type;
        }

        internal Type ActivityType { get; }

        public Intent PutExtra(string name, string value) {
            extras[name] = value;
            return this;
        }

        public Intent PutExtra(string name, bool value) {
            extras[name] = value;
            return this;
        }

        public Intent PutExtra(string name, int value) {
            extras[name] = value;
            return this;
        }

        public string GetStringExtra(string name) {
            object value;
            return extras.TryGetValue(name, out value) ? value as string : null;
        }

        public bool GetBooleanExtra(string name, bool defaultValue) {
            object value;
            return extras.TryGetValue(name, out value) && value is bool b ? b : defaultValue;
        }

        public int GetIntExtra(string name, int defaultValue) {
            object value;
            return extras.TryGetValue(name, out value) && value is int i ? i : defaultValue;
        }
    }

    public class DialogClickEventArgs : EventArgs {
    }
}

namespace Android.Content.PM {
    public enum ScreenOrientation {
        Unspecified = -1,
        Portrait = 1,
        SensorLandscape = 6
    }
}
