// Stand-in of the device's sensors (Android.Hardware): one sensor of the device.
namespace Android.Hardware {
    public class Sensor {
        internal Sensor(SensorType type) {
            Type = type;
        }

        public SensorType Type { get; }

        public override string ToString() {
            return "Sensor " + Type;
        }
    }
}
