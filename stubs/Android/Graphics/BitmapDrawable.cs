// Stand-in of the Android API drawn through SkiaSharp: draws its bitmap scaled into its bounds,
// with its alpha and its tint (the tint colour in place of the bitmap's colours, as Android's SRC_IN).
using System;
using Android.Content.Res;
using SkiaSharp;

namespace Android.Graphics.Drawables {
    public class BitmapDrawable : Drawable {
        private readonly SKPaint paint = new SKPaint { IsAntialias = true, Color = SKColors.White };

        /// <summary>
        /// The resources are ignored here; Android sets the bitmap's density from them.
        /// </summary>
        public BitmapDrawable(Resources res, Bitmap bitmap) {
            Bitmap = bitmap;
        }

        public Bitmap Bitmap { get; }

        public override void Draw(Canvas canvas) {
            if (Bitmap != null) {
                canvas.DrawBitmap(Bitmap, null, Bounds.ToSKRect(), paint);
            }
        }

        public override void SetAlpha(int alpha) {
            paint.Color = paint.Color.WithAlpha((byte)Math.Clamp(alpha, 0, 255));
        }

        public override void SetTint(int tintColor) {
            SKColorFilter old = paint.ColorFilter;
            paint.ColorFilter = SKColorFilter.CreateBlendMode(new SKColor(unchecked((uint)tintColor)), SKBlendMode.SrcIn);
            old?.Dispose();
        }
    }
}
