// Stand-in of the device's sensors (Android.Hardware). The device lies flat and points at a heading that the
// host sets (SetHeading); its accelerometer, magnetic field and gyroscope report readings that follow it,
// on a background thread (Android calls listeners on the main thread). All SensorManagers share the one device.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Android.Hardware {
    public class SensorManager {
        /** How fast the device turns towards the heading the host sets, in degrees a second. */
        public const float TurnRate = 360f;

        private const long Period = 20000000;   // Android's nominal rate for SensorDelay.Game, the app's, in nanoseconds
        private const float Gravity = 9.81f;
        private const float FieldNorth = 22f;   // horizontal part of the earth's field, microtesla
        private const float FieldDown = 40f;    // vertical part, pointing down

        private static readonly object device = new object();
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static readonly Sensor accelerometer = new Sensor(SensorType.Accelerometer);
        private static readonly Sensor magnetic_field = new Sensor(SensorType.MagneticField);
        private static readonly Sensor gyroscope = new Sensor(SensorType.Gyroscope);
        private static readonly List<Registration> registrations = new List<Registration>();
        private static Thread thread;

        // the device turns from turn_from (at turn_time, ns) towards turn_to, in degrees
        private static float turn_from;
        private static float turn_to;
        private static long turn_time;

        public SensorManager() {
        }

        /** Turns the device to the heading given (degrees clockwise from north); it turns at TurnRate. */
        public static void SetHeading(float degrees) {
            lock (device) {
                long now = Now();
                turn_from = HeadingAt(now);
                turn_time = now;
                turn_to = Wrap(degrees);
            }
        }

        public Sensor GetDefaultSensor(SensorType type) {
            switch (type) {
                case SensorType.Accelerometer:
                    return accelerometer;
                case SensorType.MagneticField:
                    return magnetic_field;
                case SensorType.Gyroscope:
                    return gyroscope;
            }
            return null;
        }

        public bool RegisterListener(ISensorEventListener listener, Sensor sensor, SensorDelay delay) {
            if (listener == null || sensor == null) {
                return false;
            }
            lock (device) {
                foreach (Registration r in registrations) {
                    if (r.listener == listener && r.sensor == sensor) {
                        return false;
                    }
                }
                long now = Now();
                registrations.Add(new Registration {
                    listener = listener, sensor = sensor, last_time = now, last_heading = HeadingAt(now), next_time = now + Period
                });
                if (thread == null) {
                    thread = new Thread(Run) { IsBackground = true, Name = "Sensors" };
                    thread.Start();
                }
            }
            return true;
        }

        /** Stops all readings to the listener; none come after this returns. */
        public void UnregisterListener(ISensorEventListener listener) {
            lock (device) {
                registrations.RemoveAll(r => r.listener == listener);
            }
        }

        /**
         * The rotation from the device's axes to the world's (east, north, up) as a 3x3 matrix, rows east, north
         * and up; false when gravity is too weak or the field too close to it to tell north. I is not computed.
         */
        public static bool GetRotationMatrix(float[] R, float[] I, float[] gravity, float[] geomagnetic) {
            float[] east = Cross(geomagnetic, gravity);
            if (Length(gravity) < 0.1f * Gravity || Length(east) < 0.1f) {
                return false;
            }
            float[] up = Scale(gravity, 1f / Length(gravity));
            east = Scale(east, 1f / Length(east));
            float[] north = Cross(up, east);
            Array.Copy(east, 0, R, 0, 3);
            Array.Copy(north, 0, R, 3, 3);
            Array.Copy(up, 0, R, 6, 3);
            return true;
        }

        /** Azimuth (about up, clockwise from north), pitch and roll in radians from a rotation matrix. */
        public static float[] GetOrientation(float[] R, float[] values) {
            values[0] = (float)Math.Atan2(R[1], R[4]);
            values[1] = (float)Math.Asin(-R[7]);
            values[2] = (float)Math.Atan2(-R[6], R[8]);
            return values;
        }

        private static float[] Cross(float[] a, float[] b) {
            return new float[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };
        }

        private static float Length(float[] v) {
            return (float)Math.Sqrt(v[0] * v[0] + v[1] * v[1] + v[2] * v[2]);
        }

        private static float[] Scale(float[] v, float factor) {
            return new float[] { v[0] * factor, v[1] * factor, v[2] * factor };
        }

        /** The device's clock, in nanoseconds. */
        private static long Now() {
            return clock.Elapsed.Ticks * 100;
        }

        private static float Wrap(float degrees) {
            degrees %= 360f;
            if (degrees > 180f) {
                degrees -= 360f;
            } else if (degrees <= -180f) {
                degrees += 360f;
            }
            return degrees;
        }

        /** Where the device points at time t (ns), turning the short way at TurnRate. */
        private static float HeadingAt(long t) {
            float delta = Wrap(turn_to - turn_from);
            float turned = TurnRate * (t - turn_time) / 1e9f;
            if (turned >= Math.Abs(delta)) {
                return turn_to;
            }
            return Wrap(turn_from + Math.Sign(delta) * turned);
        }

        private static float[] Read(Registration r, long now) {
            float heading = HeadingAt(now) * (float)Math.PI / 180f;
            switch (r.sensor.Type) {
                case SensorType.Accelerometer:
                    return new float[] { 0f, 0f, Gravity };
                case SensorType.MagneticField:
                    return new float[] {
                        -FieldNorth * (float)Math.Sin(heading), FieldNorth * (float)Math.Cos(heading), -FieldDown
                    };
                default:
                    // turning clockwise (heading up) is a negative rate about the Z axis, which points up
                    float turned = Wrap(HeadingAt(now) - r.last_heading) * (float)Math.PI / 180f;
                    return new float[] { 0f, 0f, -turned / ((now - r.last_time) / 1e9f) };
            }
        }

        private static void Run() {
            while (true) {
                lock (device) {
                    if (registrations.Count == 0) {
                        thread = null;
                        return;
                    }
                    long now = Now();
                    // a copy: a listener may unregister from its callback
                    foreach (Registration r in registrations.ToArray()) {
                        if (!registrations.Contains(r)) {
                            continue;
                        }
                        if (!r.accuracy_sent) {
                            r.accuracy_sent = true;
                            r.listener.OnAccuracyChanged(r.sensor, SensorStatus.AccuracyHigh);
                        }
                        if (now >= r.next_time && registrations.Contains(r)) {
                            SensorEvent e = new SensorEvent(r.sensor, Read(r, now), now);
                            r.last_time = now;
                            r.last_heading = HeadingAt(now);
                            r.next_time = Math.Max(r.next_time + Period, now);
                            r.listener.OnSensorChanged(e);
                        }
                    }
                }
                Thread.Sleep(2);
            }
        }

        private class Registration {
            public ISensorEventListener listener;
            public Sensor sensor;
            public long last_time;      // the last reading, and where the device pointed then
            public float last_heading;
            public long next_time;
            public bool accuracy_sent;
        }
    }
}
