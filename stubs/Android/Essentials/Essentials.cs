// Stand-in of Xamarin.Essentials: the device's connectivity (WiFi off, on, or on without network access: a setting)
// and the main thread.
using System;
using System.Collections.Generic;

namespace Xamarin.Essentials {
    public enum ConnectionProfile {
        WiFi = 4
    }

    public enum NetworkAccess {
        Unknown = 0,
        None = 1,
        Internet = 4
    }

    public class ConnectivityChangedEventArgs : EventArgs {
        public ConnectivityChangedEventArgs(NetworkAccess access, IEnumerable<ConnectionProfile> connectionProfiles) {
            NetworkAccess = access;
            ConnectionProfiles = connectionProfiles;
        }

        public NetworkAccess NetworkAccess { get; }
        public IEnumerable<ConnectionProfile> ConnectionProfiles { get; }
    }

    public static class Connectivity {
        private static bool wifi = true;
        private static bool access = true;

        public static event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;

        /** Whether the device is on a WiFi network, and whether it has network access there; a change is reported. */
        internal static void SetWiFi(bool joined, bool withAccess) {
            if (wifi == joined && access == withAccess) {
                return;   // as on Android, only a change is reported
            }
            wifi = joined;
            access = withAccess;
            ConnectivityChanged?.Invoke(null, new ConnectivityChangedEventArgs(NetworkAccess, ConnectionProfiles));
        }

        public static IEnumerable<ConnectionProfile> ConnectionProfiles {
            get { return wifi ? new[] { ConnectionProfile.WiFi } : new ConnectionProfile[0]; }
        }

        public static NetworkAccess NetworkAccess {
            get { return wifi && access ? NetworkAccess.Internet : NetworkAccess.None; }
        }
    }

    public static class MainThread {
        public static void BeginInvokeOnMainThread(Action action) {
            Android.App.ActivityThread.Post(action);
        }
    }
}

namespace Android {
    /** The framework's resource ids that the app names. */
    public static class Resource {
        public static class Layout {
            public const int SimpleSpinnerItem = 0x01090008;
            public const int SimpleSpinnerDropDownItem = 0x01090009;
        }

        public static class Drawable {
            public const int IcMenuCloseClearCancel = 0x01080038;
            public const int IcMenuMore = 0x01080045;
        }
    }
}
