// Stand-in of the device's sensors (Android.Hardware): how accurate a sensor's readings are.
namespace Android.Hardware {
    public enum SensorStatus {
        Unreliable = 0,
        AccuracyLow = 1,
        AccuracyHigh = 3
    }
}
