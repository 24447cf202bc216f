// Stand-in of the Android API drawn through SkiaSharp: a Canvas is an SKCanvas drawing into a Bitmap.
using SkiaSharp;

namespace Android.Graphics {
    public class Canvas {
        private static readonly SKSamplingOptions Filtered = new SKSamplingOptions(SKFilterMode.Linear);

        internal readonly SKCanvas Sk;

        public Canvas(Bitmap bitmap) {
            Sk = new SKCanvas(bitmap.Sk);
        }

        public int Save() {
            return Sk.Save();
        }

        public void Restore() {
            Sk.Restore();
        }

        // Degrees clockwise about (px, py).
        public void Rotate(float degrees, float px, float py) {
            Sk.RotateDegrees(degrees, px, py);
        }

        // True while the clip is not empty.
        public bool ClipRect(RectF rect) {
            Sk.ClipRect(rect.ToSKRect(), SKClipOperation.Intersect, false);
            return !Sk.IsClipEmpty;
        }

        // Paints the clip with the colour, blended over what is there.
        public void DrawColor(Color color) {
            Sk.DrawColor(new SKColor(unchecked((uint)color.ToArgb())), SKBlendMode.SrcOver);
        }

        public void DrawRect(RectF rect, Paint paint) {
            Sk.DrawRect(rect.ToSKRect(), paint.Sk);
        }

        public void DrawRect(float left, float top, float right, float bottom, Paint paint) {
            Sk.DrawRect(new SKRect(left, top, right, bottom), paint.Sk);
        }

        // A line is always stroked, whatever the paint's style.
        public void DrawLine(float startX, float startY, float stopX, float stopY, Paint paint) {
            Sk.DrawLine(startX, startY, stopX, stopY, paint.Sk);
        }

        public void DrawCircle(float cx, float cy, float radius, Paint paint) {
            Sk.DrawCircle(cx, cy, radius, paint.Sk);
        }

        // Angles in degrees, clockwise from 3 o'clock; useCenter closes the arc through the centre (a wedge).
        public void DrawArc(RectF oval, float startAngle, float sweepAngle, bool useCenter, Paint paint) {
            Sk.DrawArc(oval.ToSKRect(), startAngle, sweepAngle, useCenter, paint.Sk);
        }

        public void DrawArc(float left, float top, float right, float bottom, float startAngle, float sweepAngle,
                bool useCenter, Paint paint) {
            Sk.DrawArc(new SKRect(left, top, right, bottom), startAngle, sweepAngle, useCenter, paint.Sk);
        }

        // (x, y) is the origin of the baseline, placed as the paint's TextAlign says.
        public void DrawText(string text, float x, float y, Paint paint) {
            Sk.DrawText(text, x, y, paint.SkTextAlign, paint.Font, paint.Sk);
        }

        // The src part of the bitmap (all of it when null) scaled into dst.
        public void DrawBitmap(Bitmap bitmap, Rect src, RectF dst, Paint paint) {
            DrawBitmap(bitmap, src == null ? (SKRect?)null : src.ToSKRect(), dst.ToSKRect(), paint == null ? null : paint.Sk);
        }

        internal void DrawBitmap(Bitmap bitmap, SKRect? src, SKRect dst, SKPaint paint) {
            using (var image = SKImage.FromBitmap(bitmap.Sk)) {
                SKRect source = src ?? new SKRect(0, 0, bitmap.Width, bitmap.Height);
                Sk.DrawImage(image, source, dst, Filtered, paint);
            }
        }
    }
}
