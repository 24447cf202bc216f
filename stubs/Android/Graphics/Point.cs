// Stand-in of the Android API drawn through SkiaSharp: a point with integer coordinates.
namespace Android.Graphics {
    public class Point {
        public int X;
        public int Y;
    }
}
