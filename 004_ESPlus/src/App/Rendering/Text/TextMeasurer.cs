/*
 * Measures text with SkiaSharp for a layout that wraps each line greedily at a maximum width,
 * returning rectangles for a whole text, its last character or a chosen character. Every measuring
 * method builds its own SKPaint with a typeface that GetTypeface loads from a font file and caches
 * by font name in a static manager shared across calls. MeasureSegment is the shared wrapping
 * step: MeasureTextBounds and MeasureCharacterRect split text on '\n', get per-entry widths from
 * MeasureAllChar, and repeatedly take one segment per row. ComputeCharacterBounds measures growing
 * prefixes through MeasureOffsetBounds and merges the resulting character rectangles into one
 * rectangle per row, keyed by Y.
 */
using CPF.Drawing;
using CPF.Skia;
using ESBasic;
using ESBasic.ObjectManagement.Managers;
using SelneVex.Extensions.ChatRendering;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace App.Rendering.Text
{
    internal class TextMeasurer
    {
        private static ObjectManager<string, SKTypeface> typefaceCache;

        static TextMeasurer()
        {
            typefaceCache = new ObjectManager<string, SKTypeface>();
        }

        private static SKTypeface GetTypeface()
        {
            SKTypeface a;
            try
            {
                // The cache is keyed by the current font name, so changing
                // RenderSettings.TextFontName loads and caches another typeface instead of
                // replacing the old one.
                SKTypeface a2 = typefaceCache.Get(RenderSettings.TextFontName);
                if (a2 == null)
                {
                    string text = RenderSettings.TtfResourceDirPath + 
                        ResourceCipher.StringTable.GetString(
                            14384) + RenderSettings.TextFontName + ResourceCipher.StringTable.GetString(
                            17256);
                    // The path is the font directory plus fixed table strings around the font
                    // name, and only face index 0 of the file is used.
                    a2 = SKTypeface.FromFile(text, 0);
                    typefaceCache.Add(RenderSettings.TextFontName, a2);
                }

                a = a2;
            }
            catch (Exception)
            {
                // Any failure in lookup, path building or loading yields null, which callers
                // assign straight to SKPaint.Typeface.
                a = null;
            }

            return a;
        }

        public static double MeasureCharWidth(char character, Font font)
        {
            using SKPaint sKPaint = new SKPaint();
            sKPaint.TextEncoding = SKTextEncoding.Utf8;
            sKPaint.IsAntialias = true;
            sKPaint.TextSize = (float)font.FontSize;
            sKPaint.Typeface = GetTypeface();
            // The width of the first measured entry is the result, so only the entry for this one
            // character matters.
            IList<(string, float)> strokes = sKPaint.MeasureAllChar(character.ToString());
            return strokes[0].Item2;
        }

        /// <summary>
        /// For a multi-character text, the returned rectangle is that of the last character in
        /// wrapped layout, not of the whole text, because the loop returns from inside once the
        /// final segment of the last line is measured.
        /// </summary>
        public static Rect MeasureTextBounds(string text, Font font, float maxWidth)
        {
            float item3 = 0.0f;
            float item = 0.0f;
            int lineCount = 0;
            Point item2;
            Size item4;
            using (SKPaint sKPaint = new SKPaint())
            {
                sKPaint.TextEncoding = SKTextEncoding.Utf8;
                sKPaint.IsAntialias = true;
                sKPaint.Typeface = GetTypeface();
                sKPaint.TextSize = (float)font.FontSize;
                sKPaint.Style = (SKPaintStyle)font.FontStyle;
                if (text.Length == 0)
                {
                    text = ResourceCipher.StringTable.GetString(17244);
                }

                // A single UTF-16 unit or a surrogate pair counts as one character, unless it
                // equals one excluded table string.
                bool flag4 = (text.Length == 1 || (text.Length == 2 && char.IsSurrogate(text[0])))
                             && text != ResourceCipher.StringTable.GetString(17104);
                if (flag4)
                {
                    item = sKPaint.MeasureString(text);
                    // item3 is still 0 here, so a single character sits at the origin with its own
                    // width and one row of font spacing.
                    item2 = new Point(0f, item3);
                    item4 = new Size(item, sKPaint.FontSpacing);
                }
                else
                {
                    float strikeout = 0f;
                    string[] array = text.Split('\n');
                    item = 0f;
                    for (int i = 0; i < array.Length; i++)
                    {
                        // Lines are split on '\n' and a trailing or leading '\r' is trimmed, so
                        // "\r\n" endings yield the same rows as "\n".
                        string strA = array[i].Trim('\r');
                        bool isLastLine = i == array.Length - 1;
                        // A text ending in '\n' gives an empty last piece, which is skipped and
                        // leads to the whole-text rectangle computed after the loop.
                        if (isLastLine && string.IsNullOrEmpty(strA))
                        {
                            break;
                        }
                        IList<(string, float)> list = sKPaint.MeasureAllChar(strA);
                        bool flag = font.FontFamily == ResourceCipher.StringTable.GetString(
                            16974) 
                                    && RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
                        if (flag)
                        {
                            // strikeout stays 0 except for one font family on Linux, where each
                            // earlier row's Y is reduced by the font's strikeout thickness.
                            strikeout = sKPaint.FontMetrics.StrikeoutThickness.Value;
                        }

                        int num = 0;
                        bool hasMore;
                        do
                        {
                            (int num3, float width, _) = MeasureSegment(list, num, (float)Math.Ceiling(maxWidth), false);
                            if (num + num3 <= list.Count)
                            {
                                num += num3;
                            }
                            item = Math.Max(item, width);
                            item3 += sKPaint.FontSpacing;
                            lineCount++;
                            // An empty line gives a segment of length 0, so num stays 0, hasMore
                            // is false, and the line still takes one row of height.
                            hasMore = num <= list.Count - 1;
                            if (isLastLine && !hasMore)
                            {
                                float lastCharWidth = list[list.Count - 1].Item2;
                                // X is the right edge of the final row minus the last entry's
                                // width; with a row width of 30 and a last width of 6, the
                                // character starts at 24.
                                Point lastCharPoint = new Point(width - lastCharWidth,
                                    item3 - sKPaint.FontSpacing - (lineCount - 1) * strikeout);
                                return new Rect(lastCharPoint, new Size(lastCharWidth, sKPaint.FontSpacing));
                            }
                        }
                        while (hasMore);
                    }

                    // Reached only when the last line is empty: the origin is the top of the last
                    // counted row and the size spans the widest row and all row heights.
                    item2 = new Point(0f, (lineCount - 1) * (sKPaint.FontSpacing - strikeout));
                    item4 = new Size(item, item3);
                }
            }

            return new Rect(item2, item4);
        }
        public static ObjectManager<float, Rect> ComputeCharacterBounds(string text, Point offset, Font font, float maxWidth, int startIndex, int endIndex)
        {
            float num = 0.0f;
            ObjectManager<float, Rect> objectManager = new ObjectManager<float, Rect>();
            // Characters from startIndex up to, but not including, endIndex are measured; each
            // uses the prefix ending at that character, so MeasureTextBounds returns that
            // character's own rectangle.
            for (int i = startIndex; i < endIndex; i++)
            {
                string prefix = text.Substring(0, i + 1);
                string b = prefix.Substring(prefix.Length - 1, 1);
                bool flag = b == ResourceCipher.StringTable.GetString(3178);
                bool flag3 = !flag;
                if (flag3)
                {
                    Rect rect = MeasureOffsetBounds(prefix, offset, font, maxWidth);
                    Rect rect2 = default(Rect);
                    bool flag4 = num == 0f;
                    if (flag4)
                    {
                        // The first kept Y becomes the lowest row accepted, and later characters
                        // whose rectangle lies above it are dropped.
                        num = rect.Y;
                    }
                    bool flag5 = rect.Y >= num;
                    if (flag5)
                    {
                        bool flag6 = !objectManager.Contains(rect.Y);
                        if (flag6)
                        {
                            rect2 = rect;
                        }
                        else
                        {
                            rect2 = objectManager.Get(rect.Y);
                            // Grows the stored row so its right edge meets the new character's
                            // right edge: stored X 10 width 5 and new X 15 width 6 give 5 + (21 −
                            // 15) = 11.
                            rect2.Width += rect.X + rect.Width - rect2.X - rect2.Width;
                            rect2.Height = rect.Height;
                        }
                        objectManager.Add(rect2.Y, rect2);
                    }
                }
            }
            return objectManager;
        }

        public static Rect MeasureOffsetBounds(string text, Point offset, Font font, float maxWidth)
        {
            Rect rect = MeasureTextBounds(text, font, maxWidth);
            float x = rect.X;
            Point point = new Point(x, rect.Y);
            // Only the position is shifted by offset; width and height come unchanged from
            // MeasureTextBounds.
            point.Offset(offset.X, offset.Y);
            rect.X = point.X;
            rect.Y = point.Y;
            Rect result = rect;
            return result;
        }

        public static Rect MeasureCharacterRect(string text, Font font, float maxWidth, int index)
        {
            using (SKPaint sKPaint = new SKPaint())
            {
                sKPaint.TextEncoding = SKTextEncoding.Utf8;
                sKPaint.IsAntialias = true;
                sKPaint.Typeface = GetTypeface();
                sKPaint.TextSize = (float)font.FontSize;
                bool isSingleChar = text.Length == 1 || (text.Length == 2 && char.IsSurrogate(text[0]));
                if (isSingleChar)
                {
                    // Remove(index) keeps the characters before index, so index 0 gives width 0
                    // and index 1 gives the whole character's width.
                    float charWidth = sKPaint.MeasureString(text.Remove(index));
                    return new Rect(new Size(charWidth, sKPaint.FontSpacing));
                }

                float x = 0.0f;
                // num is the top Y of the current row and starts at 1, not 0.
                float num = 1f;
                string[] array = text.Split('\n');
                for (int i = 0; i < array.Length; i++)
                {
                    string line = array[i].Trim('\r');
                    if (i == array.Length - 1 && line == "")
                    {
                        break;
                    }
                    IList<(string c, float w)> list = sKPaint.MeasureAllChar(line);
                    int start = 0;
                    bool hasMore;
                    do
                    {
                        (int length, float width, _) = MeasureSegment(list, start, (float)Math.Ceiling(maxWidth), false);
                        // index counts measured entries across wrapped rows and lines, excluding
                        // the '\n' separators and trimmed '\r', and is reduced by each row's
                        // length until it falls inside a row.
                        if (length > index)
                        {
                            float charX = 0f;
                            for (int j = 0; j < index; j++)
                            {
                                charX += list[start + j].w;
                            }
                            // X is the sum of entry widths before the target within its row;
                            // widths 4, 5, 6 with index 2 give X 9 and width 6.
                            return new Rect(new Point(charX, num), new Size(list[start + index].w, sKPaint.FontSpacing));
                        }
                        if (start + length <= list.Count)
                        {
                            start += length;
                        }
                        x = Math.Max(x, width);
                        num += sKPaint.FontSpacing;
                        hasMore = start <= list.Count - 1;
                        index -= length;
                    }
                    while (hasMore);
                }

                // If index lies beyond the text, the result is a rectangle at the origin spanning
                // the widest row and the accumulated height.
                return new Rect(new Size(x, num));
            }
        }
        /// <summary>
        /// Greedily takes entries from start while their summed width stays within maxWidth and
        /// returns how many it took, their total width and, if asked, their text.
        /// </summary>
        private static (int length, float width, string str) MeasureSegment(IList<(string c, float w)> chars, int start, float maxWidth, bool getStr = true)
        {
            float item = 0.0f;
            int num = 0;
            for (int i = start; i < chars.Count; i++)
            {
                num++;
                item += chars[i].w;
                // Widths 5, 5, 5 with a limit of 12 reach 15 on the third entry, which is dropped,
                // giving length 2 and width 10.
                bool flag = item > maxWidth;
                bool flag3 = flag;
                if (flag3)
                {
                    // An entry wider than the limit on its own is kept as the row's only entry, so
                    // every call with entries left advances by at least one and the callers' loops
                    // end.
                    bool flag2 = i != start;
                    if (flag2)
                    {
                        item -= chars[i].w;
                        num--;
                    }
                    break;
                }
            }
            string text = string.Empty;
            // With start at or past the end the loop never runs, returning length 0, width 0 and
            // an empty string.
            bool flag4 = num > 0 && getStr;
            bool flag5 = flag4;
            if (flag5)
            {
                StringBuilder stringBuilder = new StringBuilder();
                for (int j = start; j < start + num; j++)
                {
                    stringBuilder.Append(chars[j].c);
                }
                text = stringBuilder.ToString();
            }
            return (length: num, width: item, str: text);
        }
    }
}
