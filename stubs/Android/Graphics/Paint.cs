// Stand-in of the Android API drawn through SkiaSharp: a Paint is an SKPaint (colour, style, stroke)
// and an SKFont (text size, fake bold), plus the text alignment that Android keeps in the paint.
using System;
using SkiaSharp;

namespace Android.Graphics {
    public class Paint {
        public enum Style { Fill, Stroke }

        public enum Cap { Butt, Square = 2 }

        public enum Align { Left, Right = 2 }

        internal readonly SKPaint Sk;
        internal readonly SKFont Font;

        // As Android's new Paint(): anti-aliased, black, filled, hairline, 12px text, left aligned.
        public Paint() {
            Sk = new SKPaint { IsAntialias = true, Color = SKColors.Black, Style = SKPaintStyle.Fill };
            Font = new SKFont(SKTypeface.Default, 12) { Edging = SKFontEdging.Antialias, Subpixel = true };
        }

        public Paint(Paint paint) {
            Sk = paint.Sk.Clone();
            Font = new SKFont(paint.Font.Typeface, paint.Font.Size) {
                Edging = paint.Font.Edging,
                Subpixel = paint.Font.Subpixel,
                Embolden = paint.Font.Embolden
            };
            TextAlign = paint.TextAlign;
        }

        public Color Color {
            get { return new Color(unchecked((int)(uint)Sk.Color)); }
            set { Sk.Color = new SKColor(unchecked((uint)value.ToArgb())); }
        }

        // Changes only the alpha of the colour, as Android's setAlpha does.
        public int Alpha {
            get { return Sk.Color.Alpha; }
            set { Sk.Color = Sk.Color.WithAlpha((byte)Math.Clamp(value, 0, 255)); }
        }

        public float StrokeWidth {
            get { return Sk.StrokeWidth; }
            set { Sk.StrokeWidth = value; }
        }

        public Cap StrokeCap {
            get { return (Cap)Sk.StrokeCap; }
            set { Sk.StrokeCap = (SKStrokeCap)value; }
        }

        public float TextSize {
            get { return Font.Size; }
            set { Font.Size = value; }
        }

        public bool FakeBoldText {
            get { return Font.Embolden; }
            set { Font.Embolden = value; }
        }

        // Where DrawText puts the text relative to its x.
        public Align TextAlign { get; set; }

        // The distance between lines: descent - ascent + leading.
        public float FontSpacing {
            get { return Font.Spacing; }
        }

        public void SetStyle(Style style) {
            switch (style) {
                case Style.Stroke:
                    Sk.Style = SKPaintStyle.Stroke;
                    break;
                default:
                    Sk.Style = SKPaintStyle.Fill;
                    break;
            }
        }

        // The box around the glyphs of text[start..end), relative to the origin of the baseline, rounded out.
        public void GetTextBounds(string text, int start, int end, Rect bounds) {
            Font.MeasureText(text.Substring(start, end - start), out SKRect measured);
            bounds.Left = (int)Math.Floor(measured.Left);
            bounds.Top = (int)Math.Floor(measured.Top);
            bounds.Right = (int)Math.Ceiling(measured.Right);
            bounds.Bottom = (int)Math.Ceiling(measured.Bottom);
        }

        internal SKTextAlign SkTextAlign {
            get { return (SKTextAlign)TextAlign; }
        }
    }
}
