// Stand-in of the device's sensors (Android.Hardware): how often a listener wants readings.
namespace Android.Hardware {
    public enum SensorDelay {
        Game = 1
    }
}
