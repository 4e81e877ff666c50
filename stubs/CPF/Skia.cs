// Stand-in for the CPF UI framework's Skia helpers (CPF.Skia), written from the chat renderer's callers.
// Text measuring extensions on SkiaSharp's SKPaint.

using System.Collections.Generic;
using SkiaSharp;

namespace CPF.Skia
{
    public static class SKPaintExtensions
    {
        /// <summary>
        /// Advance width of the text in the paint's font and size.
        /// </summary>
        public static float MeasureString(this SKPaint paint, string text)
        {
            return paint.MeasureText(text);
        }

        /// <summary>
        /// Each character of the text (a surrogate pair counts as one) with its advance width.
        /// </summary>
        public static IList<(string, float)> MeasureAllChar(this SKPaint paint, string text)
        {
            List<(string, float)> chars = new List<(string, float)>();
            for (int i = 0; i < text.Length; i++)
            {
                int length = char.IsHighSurrogate(text[i]) && i + 1 < text.Length ? 2 : 1;
                string character = text.Substring(i, length);
                chars.Add((character, paint.MeasureText(character)));
                i += length - 1;
            }
            return chars;
        }
    }
}
