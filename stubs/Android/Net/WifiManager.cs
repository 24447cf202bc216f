// Stand-in of the device's WiFi: the connection's address is this machine's, from a setting.
using System.Net;

namespace Android.Net.Wifi {
    public class WifiManager : Java.Lang.Object {
        /** This device's address on the WiFi network (a setting of the stand-in). */
        public static string Address { get; set; } = "127.0.0.1";

        public WifiInfo ConnectionInfo {
            get { return new WifiInfo(); }
        }
    }

    public class WifiInfo : Java.Lang.Object {
        /** The address as Android gives it: an int in network byte order read little-endian. */
        public int IpAddress {
            get { return System.BitConverter.ToInt32(IPAddress.Parse(WifiManager.Address).GetAddressBytes(), 0); }
        }
    }
}
