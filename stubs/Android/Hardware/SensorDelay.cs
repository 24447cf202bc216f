// Stand-in of the device's sensors (Android.Hardware): how often a listener wants readings.
namespace Android.Hardware {
    public enum SensorDelay {
        Fastest = 0,
        Game = 1,
        Ui = 2,
        Normal = 3
    }
}
