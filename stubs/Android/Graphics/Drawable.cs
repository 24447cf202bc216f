// Stand-in of the Android API drawn through SkiaSharp: a Drawable draws itself into its bounds.
namespace Android.Graphics.Drawables {
    public abstract class Drawable {
        internal Rect Bounds { get; } = new Rect();

        public void SetBounds(int left, int top, int right, int bottom) {
            Bounds.Left = left;
            Bounds.Top = top;
            Bounds.Right = right;
            Bounds.Bottom = bottom;
        }

        public abstract void Draw(Canvas canvas);

        public abstract void SetAlpha(int alpha);

        public abstract void SetTint(int tintColor);
    }
}
