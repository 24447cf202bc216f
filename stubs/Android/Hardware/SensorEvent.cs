// Stand-in of the device's sensors (Android.Hardware): one reading of a sensor.
using System.Collections.Generic;

namespace Android.Hardware {
    public class SensorEvent {
        internal SensorEvent(Sensor sensor, float[] values, long timestamp) {
            Sensor = sensor;
            Values = values;
            Timestamp = timestamp;
        }

        public Sensor Sensor { get; }

        /** The reading: m/s^2 for the accelerometer, microtesla for the magnetic field, rad/s for the gyroscope. */
        public IList<float> Values { get; }

        /** When the reading was taken, in nanoseconds. */
        public long Timestamp { get; }
    }
}
