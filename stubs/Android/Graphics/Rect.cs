// Stand-in of the Android API drawn through SkiaSharp: a rectangle with integer edges.
using SkiaSharp;

namespace Android.Graphics {
    public class Rect {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

        public Rect() {
        }

        public Rect(int left, int top, int right, int bottom) {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public int Width() {
            return Right - Left;
        }

        public int Height() {
            return Bottom - Top;
        }

        internal SKRect ToSKRect() {
            return new SKRect(Left, Top, Right, Bottom);
        }
    }
}
