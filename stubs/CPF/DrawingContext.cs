// Stand-in for the CPF UI framework's drawing surface (CPF.Drawing), written from the chat renderer's callers.
// A DrawingContext draws onto a SkiaSharp canvas that the host hands in; DrawingFactory measures text.

using System;
using System.Collections.Generic;
using SkiaSharp;

namespace CPF.Drawing
{
    public class DrawingContext
    {
        private readonly SKCanvas canvas;

        public DrawingContext(SKCanvas canvas)
        {
            this.canvas = canvas;
            this.DrawingFactory = new DrawingFactory();
            this.AntialiasMode = AntialiasMode.AntiAlias;
        }

        public AntialiasMode AntialiasMode { get; set; }

        public DrawingFactory DrawingFactory { get; }

        /// <summary>
        /// Draws the text left-aligned from location (its top-left corner), wrapped at maxWidth and
        /// cut after the last line that fits in maxHeight. Decoration, trimming and stroke are not
        /// drawn.
        /// </summary>
        public void DrawString(Point location, Brush fill, string text, Font font, TextAlignment textAlignment, float maxWidth, TextDecoration decoration, float maxHeight, TextTrimming textTrimming, Stroke stroke, Brush strokeFill)
        {
            using (SKPaint paint = font.CreatePaint())
            {
                paint.Color = fill.ToSKColor();
                paint.IsAntialias = this.AntialiasMode != AntialiasMode.Aliased;
                List<string> lines = TextWrapping.Wrap(paint, text, maxWidth);
                float baseline = location.Y - paint.FontMetrics.Ascent;
                for (int i = 0; i < lines.Count && (i + 1) * paint.FontSpacing <= maxHeight; i++)
                {
                    this.canvas.DrawText(lines[i], location.X, baseline + i * paint.FontSpacing, paint);
                }
            }
        }

        public void DrawImage(Image image, Rect destRect, Rect srcRect, float opacity)
        {
            using (SKPaint paint = new SKPaint { Color = SKColors.White.WithAlpha((byte)(opacity * 255)), FilterQuality = SKFilterQuality.Medium })
            {
                this.canvas.DrawBitmap(image.GetBitmap(), srcRect.ToSKRect(), destRect.ToSKRect(), paint);
            }
        }

        public void FillEllipse(Brush fill, Point center, float radiusX, float radiusY)
        {
            using (SKPaint paint = this.CreatePaint(fill, SKPaintStyle.Fill, 0f))
            {
                this.canvas.DrawOval(center.X, center.Y, radiusX, radiusY, paint);
            }
        }

        public void FillRectangle(Brush fill, Rect rect)
        {
            using (SKPaint paint = this.CreatePaint(fill, SKPaintStyle.Fill, 0f))
            {
                this.canvas.DrawRect(rect.ToSKRect(), paint);
            }
        }

        public void FillPath(Brush fill, PathGeometry path)
        {
            using (SKPaint paint = this.CreatePaint(fill, SKPaintStyle.Fill, 0f))
            {
                this.canvas.DrawPath(path.Path, paint);
            }
        }

        public void DrawPath(Brush strokeBrush, Stroke stroke, PathGeometry path)
        {
            using (SKPaint paint = this.CreatePaint(strokeBrush, SKPaintStyle.Stroke, stroke.Width))
            {
                this.canvas.DrawPath(path.Path, paint);
            }
        }

        private SKPaint CreatePaint(Brush brush, SKPaintStyle style, float strokeWidth)
        {
            return new SKPaint
            {
                Color = brush.ToSKColor(),
                Style = style,
                StrokeWidth = strokeWidth,
                IsAntialias = this.AntialiasMode != AntialiasMode.Aliased
            };
        }
    }

    public class DrawingFactory
    {
        /// <summary>
        /// Size of the text on one line per '\n'-separated line, without wrapping.
        /// </summary>
        public Size MeasureString(string text, Font font)
        {
            return this.MeasureString(text, font, float.MaxValue);
        }

        /// <summary>
        /// Size of the text wrapped at maxWidth: the widest line by the number of lines times the
        /// line spacing.
        /// </summary>
        public Size MeasureString(string text, Font font, float maxWidth)
        {
            using (SKPaint paint = font.CreatePaint())
            {
                List<string> lines = TextWrapping.Wrap(paint, text, maxWidth);
                float width = 0f;
                foreach (string line in lines)
                {
                    width = Math.Max(width, paint.MeasureText(line));
                }
                return new Size(width, lines.Count * paint.FontSpacing);
            }
        }
    }

    public class PathGeometry
    {
        internal SKPath Path { get; } = new SKPath();

        public void BeginFigure(float x, float y)
        {
            this.Path.MoveTo(x, y);
        }

        public void LineTo(float x, float y)
        {
            this.Path.LineTo(x, y);
        }

        public void ArcTo(Point endPoint, Size radius, float angle, bool sweepClockwise, bool isLargeArc)
        {
            this.Path.ArcTo(radius.Width, radius.Height, angle, isLargeArc ? SKPathArcSize.Large : SKPathArcSize.Small, sweepClockwise ? SKPathDirection.Clockwise : SKPathDirection.CounterClockwise, endPoint.X, endPoint.Y);
        }

        public void EndFigure(bool close)
        {
            if (close)
            {
                this.Path.Close();
            }
        }
    }

    internal static class TextWrapping
    {
        /// <summary>
        /// Splits the text at each '\n', then breaks each line greedily before the character that
        /// would pass maxWidth (a line always keeps its first character).
        /// </summary>
        public static List<string> Wrap(SKPaint paint, string text, float maxWidth)
        {
            List<string> lines = new List<string>();
            foreach (string source in (text ?? "").Split('\n'))
            {
                string line = source.TrimEnd('\r');
                int start = 0;
                float width = 0f;
                for (int i = 0; i < line.Length; i++)
                {
                    // A surrogate pair is one character.
                    int length = char.IsHighSurrogate(line[i]) && i + 1 < line.Length ? 2 : 1;
                    float charWidth = paint.MeasureText(line.Substring(i, length));
                    if (i > start && width + charWidth > maxWidth)
                    {
                        lines.Add(line.Substring(start, i - start));
                        start = i;
                        width = 0f;
                    }
                    width += charWidth;
                    i += length - 1;
                }
                lines.Add(line.Substring(start));
            }
            return lines;
        }
    }
}
