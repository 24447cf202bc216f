// Stand-in of the device's sensors (Android.Hardware): the kinds of sensor the app asks for.
namespace Android.Hardware {
    public enum SensorType {
        Accelerometer = 1,
        MagneticField = 2,
        Gyroscope = 4
    }
}
