// Stand-in for the CPF UI framework's drawing types (CPF.Drawing), written from the chat renderer's callers.
// The value types and enums the renderer passes around: colours, points, sizes, rectangles, brushes, fonts.

using SkiaSharp;

namespace CPF.Drawing
{
    public struct Color
    {
        public byte A { get; }
        public byte R { get; }
        public byte G { get; }
        public byte B { get; }

        private Color(byte a, byte r, byte g, byte b)
        {
            this.A = a;
            this.R = r;
            this.G = g;
            this.B = b;
        }

        public static Color FromArgb(byte a, byte r, byte g, byte b)
        {
            return new Color(a, r, g, b);
        }
    }

    public struct Point
    {
        public Point(float x, float y)
        {
            this.X = x;
            this.Y = y;
        }

        public float X { get; set; }
        public float Y { get; set; }

        public void Offset(float offsetX, float offsetY)
        {
            this.X += offsetX;
            this.Y += offsetY;
        }
    }

    public struct Size
    {
        public Size(float width, float height)
        {
            this.Width = width;
            this.Height = height;
        }

        public float Width { get; set; }
        public float Height { get; set; }
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
            this.X = x;
            this.Y = y;
            this.Width = width;
            this.Height = height;
        }

        public Rect(Point location, Size size) : this(location.X, location.Y, size.Width, size.Height)
        {
        }

        public Rect(Size size) : this(0f, 0f, size.Width, size.Height)
        {
        }

        public float X { get; set; }
        public float Y { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
        public float Left { get { return this.X; } }
        public float Right { get { return this.X + this.Width; } }
        public Point TopRight { get { return new Point(this.Right, this.Y); } }

        public bool Contains(Point point)
        {
            return point.X >= this.X && point.X <= this.Right && point.Y >= this.Y && point.Y <= this.Y + this.Height;
        }

        internal SKRect ToSKRect()
        {
            return SKRect.Create(this.X, this.Y, this.Width, this.Height);
        }
    }

    public enum AntialiasMode { Aliased, AntiAlias }

    public enum TextAlignment { Left }

    public enum TextTrimming { None }

    public enum FontStyles { Regular }

    /// <summary>
    /// Underline or strike-through; the renderer only passes the default (none).
    /// </summary>
    public struct TextDecoration
    {
    }

    public struct Stroke
    {
        public Stroke(float width)
        {
            this.Width = width;
        }

        public float Width { get; }
    }

    public abstract class Brush
    {
        internal abstract SKColor ToSKColor();
    }

    public class SolidColorBrush : Brush
    {
        public SolidColorBrush(Color color)
        {
            this.Color = color;
        }

        public Color Color { get; }

        internal override SKColor ToSKColor()
        {
            return new SKColor(this.Color.R, this.Color.G, this.Color.B, this.Color.A);
        }
    }

    /// <summary>
    /// A font by family name and size; an unknown family falls back to the system's default
    /// typeface. A default (unset) font has FontSize 0.
    /// </summary>
    public struct Font
    {
        public Font(string fontFamily, float fontSize, FontStyles fontStyle)
        {
            this.FontFamily = fontFamily;
            this.FontSize = fontSize;
            this.FontStyle = fontStyle;
        }

        public string FontFamily { get; }
        public float FontSize { get; }
        public FontStyles FontStyle { get; }

        /// <summary>
        /// Distance from one text line to the next.
        /// </summary>
        public float DefaultLineHeight
        {
            get
            {
                using (SKPaint paint = this.CreatePaint())
                {
                    return paint.FontSpacing;
                }
            }
        }

        internal SKPaint CreatePaint()
        {
            return new SKPaint
            {
                TextEncoding = SKTextEncoding.Utf16,
                IsAntialias = true,
                TextSize = this.FontSize,
                Typeface = GetTypeface(this.FontFamily)
            };
        }

        private static readonly System.Collections.Generic.Dictionary<string, SKTypeface> typefaces = new System.Collections.Generic.Dictionary<string, SKTypeface>();

        private static SKTypeface GetTypeface(string fontFamily)
        {
            lock (typefaces)
            {
                SKTypeface typeface;
                if (!typefaces.TryGetValue(fontFamily ?? "", out typeface))
                {
                    typeface = SKTypeface.FromFamilyName(fontFamily);
                    typefaces[fontFamily ?? ""] = typeface;
                }
                return typeface;
            }
        }
    }
}
