// Stand-in of the device's sensors (Android.Hardware): what receives the readings.
namespace Android.Hardware {
    public interface ISensorEventListener {
        void OnAccuracyChanged(Sensor sensor, SensorStatus accuracy);

        void OnSensorChanged(SensorEvent e);
    }
}
