// Stand-in of the Android API drawn through SkiaSharp: Xamarin's Color, an ARGB value in a struct.
using System;
using System.Globalization;

namespace Android.Graphics {
    public struct Color {
        private readonly int argb;

        public Color(int argb) {
            this.argb = argb;
        }

        // Xamarin names its colours as System.Drawing does (so Green is #FF008000).
        public static Color Black { get { return new Color(unchecked((int)0xFF000000)); } }
        public static Color Brown { get { return new Color(unchecked((int)0xFFA52A2A)); } }
        public static Color Cyan { get { return new Color(unchecked((int)0xFF00FFFF)); } }
        public static Color Gray { get { return new Color(unchecked((int)0xFF808080)); } }
        public static Color Green { get { return new Color(unchecked((int)0xFF008000)); } }
        public static Color LightBlue { get { return new Color(unchecked((int)0xFFADD8E6)); } }
        public static Color Orange { get { return new Color(unchecked((int)0xFFFFA500)); } }
        public static Color Red { get { return new Color(unchecked((int)0xFFFF0000)); } }
        public static Color White { get { return new Color(unchecked((int)0xFFFFFFFF)); } }
        public static Color Yellow { get { return new Color(unchecked((int)0xFFFFFF00)); } }

        // As android.graphics.Color.parseColor: #RRGGBB or #AARRGGBB.
        public static Color ParseColor(string colorString) {
            // Only the #RRGGBB and #AARRGGBB forms parse in this stub; Android's parseColor also
            // accepts names such as red or gray, and a bad string throws ArgumentException here
            // rather than Java's IllegalArgumentException.
            if (colorString != null && colorString.StartsWith("#")
                    && (colorString.Length == 7 || colorString.Length == 9)
                    && uint.TryParse(colorString.Substring(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint value)) {
                if (colorString.Length == 7) {
                    value |= 0xFF000000;
                }
                return new Color(unchecked((int)value));
            }
            throw new ArgumentException("Unknown color");
        }

        public int ToArgb() {
            return argb;
        }

        public static implicit operator int(Color color) {
            return color.argb;
        }
    }
}
