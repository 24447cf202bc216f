// Stand-in of the Android API drawn through SkiaSharp: a Bitmap is an SKBitmap.
using System.IO;
using SkiaSharp;

namespace Android.Graphics {
    public class Bitmap {
        public enum Config { Argb8888 }

        public enum CompressFormat { Png }

        internal readonly SKBitmap Sk;

        internal Bitmap(SKBitmap bitmap) {
            Sk = bitmap;
        }

        public int Width {
            get { return Sk.Width; }
        }

        public int Height {
            get { return Sk.Height; }
        }

        // A new bitmap is transparent, as on Android.
        public static Bitmap CreateBitmap(int width, int height, Config config) {
            var bitmap = new SKBitmap(new SKImageInfo(width, height, SKImageInfo.PlatformColorType, SKAlphaType.Premul));
            bitmap.Erase(SKColors.Transparent);
            return new Bitmap(bitmap);
        }

        public bool Compress(CompressFormat format, int quality, Stream stream) {
            return Sk.Encode(stream, SKEncodedImageFormat.Png, quality);
        }
    }
}
