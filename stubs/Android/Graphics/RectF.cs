// Stand-in of the Android API drawn through SkiaSharp: a rectangle with float edges.
using SkiaSharp;

namespace Android.Graphics {
    public class RectF {
        public float Left;
        public float Top;
        public float Right;
        public float Bottom;

        public RectF() {
        }

        public RectF(float left, float top, float right, float bottom) {
            Set(left, top, right, bottom);
        }

        public void Set(float left, float top, float right, float bottom) {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public float Width() {
            return Right - Left;
        }

        public float Height() {
            return Bottom - Top;
        }

        // As Android: an empty rectangle contains nothing; left and top edges are inside, right and bottom are not.
        public bool Contains(float x, float y) {
            return Left < Right && Top < Bottom && x >= Left && x < Right && y >= Top && y < Bottom;
        }

        internal SKRect ToSKRect() {
            return new SKRect(Left, Top, Right, Bottom);
        }
    }
}
