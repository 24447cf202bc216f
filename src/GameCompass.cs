using System;
using Android.Content;
using Android.Graphics;
using Android.Hardware;

namespace ArtemisAway {
    /**
     * The player's heading from the device's sensors: the magnetic field (with the accelerometer for "down")
     * gives the heading, and the gyroscope, where the device has one, follows turns between magnetic readings.
     */
    public class GameCompass : Java.Lang.Object, ISensorEventListener {
        private readonly object sync = new object();   // readings come on the sensor thread, the view reads on its own
        private readonly SensorManager sensor_manager;
        private readonly Sensor accelerometer;
        private readonly Sensor magnetometer;
        private readonly Sensor gyroscope;
        private readonly float charHeight;
        private readonly Paint paint = new Paint();

        private readonly float[] gravity = new float[3];
        private readonly float[] geomagnetic = new float[3];
        private readonly float[] rotation = new float[9];
        private readonly float[] orientation = new float[3];
        private bool have_gravity;
        private bool have_rate;
        private bool initialized;
        private float heading;          // degrees, -180..180
        private long last_gyro_time;    // ns; 0 when the next gyro reading only starts the count

        private bool gyro_active;
        private bool mag_active = true;
        private bool registered;
        private SensorStatus accel_accuracy = SensorStatus.Unreliable;
        private SensorStatus mag_accuracy = SensorStatus.Unreliable;
        private int gyro_changes;       // gyro readings used since the last drawn frame

        public GameCompass(Context context, float charHeight) {
            this.charHeight = charHeight;
            sensor_manager = (SensorManager)context.GetSystemService(Context.SensorService);
            accelerometer = sensor_manager.GetDefaultSensor(SensorType.Accelerometer);
            magnetometer = sensor_manager.GetDefaultSensor(SensorType.MagneticField);
            gyroscope = sensor_manager.GetDefaultSensor(SensorType.Gyroscope);
            // The gyroscope starts on whenever the device has one, and the magnetometer always
            // starts on.
            gyro_active = gyroscope != null;
        }

        /** Starts the readings (with the activity's resume). */
        public void Resume() {
            lock (sync) {
                // Calling this twice registers nothing twice. The flag is set under the lock, but
                // the listeners are registered outside it.
                if (registered) {
                    return;
                }
                registered = true;
                // The first gyroscope reading after a pause only starts the count, so time spent
                // paused is not added as a turn.
                last_gyro_time = 0;
            }
            if (accelerometer != null) {
                sensor_manager.RegisterListener(this, accelerometer, SensorDelay.Game);
            }
            if (magnetometer != null) {
                sensor_manager.RegisterListener(this, magnetometer, SensorDelay.Game);
            }
            if (gyroscope != null) {
                sensor_manager.RegisterListener(this, gyroscope, SensorDelay.Game);
            }
        }

        /** Stops the readings (with the activity's pause). */
        public void Pause() {
            lock (sync) {
                if (!registered) {
                    return;
                }
                registered = false;
            }
            // This removes this listener from every sensor it was registered on.
            sensor_manager.UnregisterListener(this);
        }

        /** True once the sensors have given a heading. */
        public bool IsInitialized() {
            lock (sync) {
                return initialized;
            }
        }

        /** The heading in degrees clockwise from north, -180..180. */
        public float GetOrientation() {
            lock (sync) {
                return heading;
            }
        }

        /** True when the device has a gyroscope. */
        public bool IsGyroscope() {
            return gyroscope != null;
        }

        public bool IsGyroActive() {
            lock (sync) {
                return gyro_active;
            }
        }

        /** Switches the gyroscope on or off; the magnetometer comes on when both would be off. */
        public void SetGyroActive(bool active) {
            lock (sync) {
                if (gyroscope == null) {
                    return;
                }
                gyro_active = active;
                // The first reading after a switch only starts the count, so turns made while the
                // gyroscope was off are not added.
                last_gyro_time = 0;
                if (!active) {
                    // At least one source of heading always stays on.
                    mag_active = true;
                }
            }
        }

        public bool IsMagActive() {
            lock (sync) {
                return mag_active;
            }
        }

        /** Switches the magnetometer on or off; the gyroscope comes on when both would be off (without one it stays on). */
        public void SetMagActive(bool active) {
            lock (sync) {
                if (!active) {
                    if (gyroscope == null) {
                        // Without a gyroscope, the magnetometer cannot be switched off.
                        return;
                    }
                    gyro_active = true;
                }
                mag_active = active;
            }
        }

        /** The accelerometer's accuracy: 0 unreliable .. 3 high (SensorStatus). */
        public int GetAccelerometerAccuracy() {
            lock (sync) {
                return (int)accel_accuracy;
            }
        }

        /** The magnetometer's accuracy: 0 unreliable .. 3 high (SensorStatus). */
        public int GetMagneticFieldAccuracy() {
            lock (sync) {
                return (int)mag_accuracy;
            }
        }

        /** Gyroscope readings used since the last frame; reading it starts the count for the next frame. */
        public int GetMeasurementChanges() {
            lock (sync) {
                int changes = gyro_changes;
                gyro_changes = 0;
                return changes;
            }
        }

        /**
         * Draws A(ccelerometer), M(agnetometer) and G(yroscope) at (x, y): green when giving good readings,
         * yellow at low accuracy, red with none or unreliable ones, gray when switched off.
         * In a row, or in a column for the tablet's side bar.
         */
        public void DrawSensorIndicator(Canvas canvas, float x, float y, bool tablet_mode) {
            Color accel_color, mag_color, gyro_color;
            lock (sync) {
                // Drawing a frame also clears the count that GetMeasurementChanges reports.
                gyro_changes = 0;   // a new frame
                accel_color = GetColor(true, have_gravity, accel_accuracy);
                mag_color = GetColor(mag_active, initialized, mag_accuracy);
                // The gyroscope reports no accuracy, so its colour depends only on whether it is
                // on and has given a reading.
                gyro_color = GetColor(gyro_active, have_rate, SensorStatus.AccuracyHigh);
            }
            paint.SetStyle(Paint.Style.Fill);
            paint.TextSize = charHeight;
            DrawLetter(canvas, "A", accel_color, x, y + charHeight);
            if (tablet_mode) {
                // The column steps by 1.2 character heights. With charHeight 20, the letters sit
                // at y + 20, 44 and 68.
                DrawLetter(canvas, "M", mag_color, x, y + charHeight * 2.2f);
                if (gyroscope != null) {
                    DrawLetter(canvas, "G", gyro_color, x, y + charHeight * 3.4f);
                }
            } else {
                // The row steps by 1.2 character heights. With charHeight 20, the letters start at
                // x, x + 24 and x + 48.
                DrawLetter(canvas, "M", mag_color, x + charHeight * 1.2f, y + charHeight);
                if (gyroscope != null) {
                    DrawLetter(canvas, "G", gyro_color, x + charHeight * 2.4f, y + charHeight);
                }
            }
        }

        private static Color GetColor(bool active, bool reading, SensorStatus accuracy) {
            if (!active) {
                return Color.Gray;
            }
            // Switched off is checked first, so a sensor that is off shows gray whatever its
            // accuracy.
            if (!reading || accuracy == SensorStatus.Unreliable) {
                return Color.Red;
            }
            return accuracy == SensorStatus.AccuracyLow ? Color.Yellow : Color.Green;
        }

        private void DrawLetter(Canvas canvas, string letter, Color color, float x, float y) {
            paint.Color = color;
            canvas.DrawText(letter, x, y, paint);
        }

        public void OnAccuracyChanged(Sensor sensor, SensorStatus accuracy) {
            lock (sync) {
                // Gyroscope accuracy changes are ignored.
                if (sensor.Type == SensorType.Accelerometer) {
                    accel_accuracy = accuracy;
                } else if (sensor.Type == SensorType.MagneticField) {
                    mag_accuracy = accuracy;
                }
            }
        }

        public void OnSensorChanged(SensorEvent e) {
            lock (sync) {
                switch (e.Sensor.Type) {
                    case SensorType.Accelerometer:
                        // Only the latest accelerometer reading is kept.
                        e.Values.CopyTo(gravity, 0);
                        have_gravity = true;
                        break;
                    case SensorType.MagneticField:
                        // Magnetic readings are dropped until there is a gravity reading, because
                        // the rotation matrix needs both. They are also dropped while the
                        // magnetometer is off.
                        if (mag_active && have_gravity) {
                            e.Values.CopyTo(geomagnetic, 0);
                            // When no rotation matrix can be formed, the previous heading is kept.
                            if (SensorManager.GetRotationMatrix(rotation, null, gravity, geomagnetic)) {
                                SensorManager.GetOrientation(rotation, orientation);
                                // The azimuth comes in radians from -π to π. For example, 1.5708
                                // becomes 90 degrees.
                                heading = (float)(orientation[0] * 180.0 / Math.PI);
                                initialized = true;
                                if (gyro_active) {
                                    // the gyroscope follows on from this reading
                                    last_gyro_time = Math.Max(last_gyro_time, e.Timestamp);
                                }
                            }
                        }
                        break;
                    case SensorType.Gyroscope:
                        if (gyro_active) {
                            // Turns are added only from the second reading on, only when time has
                            // moved forward, and only once a magnetic heading exists.
                            if (last_gyro_time != 0 && e.Timestamp > last_gyro_time && initialized) {
                                // Z points up out of the screen: turning clockwise is a negative rate
                                float dt = (e.Timestamp - last_gyro_time) / 1e9f;
                                // For example, a rate of -0.5 rad/s over 0.02 s adds about 0.57
                                // degrees.
                                heading -= (float)(e.Values[2] * dt * 180.0 / Math.PI);
                                // One wrap is enough for small steps. For example, 179.5 + 1 =
                                // 180.5 becomes -179.5.
                                if (heading > 180) {
                                    heading -= 360;
                                } else if (heading < -180) {
                                    heading += 360;
                                }
                            }
                            // This is set on every reading, including the first one that only
                            // starts the count.
                            have_rate = true;
                            gyro_changes++;
                            last_gyro_time = Math.Max(last_gyro_time, e.Timestamp);
                        }
                        break;
                }
            }
        }
    }
}
