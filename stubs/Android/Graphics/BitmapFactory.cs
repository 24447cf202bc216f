// Stand-in of the Android API drawn through SkiaSharp: decodes image files with SkiaSharp.
using SkiaSharp;

namespace Android.Graphics {
    public static class BitmapFactory {
        // As Android: an immutable ARGB_8888 bitmap, or null when the file cannot be decoded.
        public static Bitmap DecodeFile(string pathName) {
            return DecodeStream(System.IO.File.OpenRead(pathName));
        }

        public static Bitmap DecodeStream(System.IO.Stream stream) {
            using (stream)
            using (var codec = SKCodec.Create(stream)) {
                if (codec == null) {
                    return null;
                }
                var info = codec.Info.WithColorType(SKImageInfo.PlatformColorType).WithAlphaType(SKAlphaType.Premul);
                var bitmap = SKBitmap.Decode(codec, info);
                if (bitmap == null) {
                    return null;
                }
                bitmap.SetImmutable();
                return new Bitmap(bitmap);
            }
        }
    }
}
