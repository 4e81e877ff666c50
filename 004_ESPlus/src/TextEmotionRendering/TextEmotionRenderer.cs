/*
 * Draws chat text with inline emotion images onto a drawing context, and also fills shapes and
 * measures text. SetDrawingContext must be called first: most drawing and measuring methods do
 * nothing, or return a zero size, while the context is null. GetEmotionText turns raw content and
 * a map of character offsets to emotion ids into a display string, putting placeholder text in
 * place of each emotion character and inserting a break where the placeholder would wrap. It
 * caches the result per content string. RenderTextEmotion draws that string and then places images
 * at measured positions, while RenderTextEmotionSelected finds the selection by binary search,
 * highlights it and rebuilds the selected text. Brush caches are static and shared by every
 * instance, while font and display-string caches belong to each instance.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using ESBasic.ObjectManagement.Managers;

namespace TextEmotionRendering
{
    class TextEmotionRenderer : SelneVex.Extensions.ChatRendering.ISysRender, SelneVex.Extensions.ChatRendering.IRender
    {
        /// <summary>
        /// Read from the string table once. Joined with another table string, it forms the text
        /// that stands in for an emotion both in display strings and in width measurements.
        /// </summary>
        private string placeholderText;
        /// <summary>
        /// Keyed by emotion id. RenderTextEmotion indexes this directly, so an id missing here
        /// throws KeyNotFoundException during drawing.
        /// </summary>
        private Dictionary<int, CPF.Drawing.Image> emotionImages;
        /// <summary>
        /// Keyed by size only. GetFont replaces the entry when the stored family differs, so
        /// alternating font names at one size rebuild the font on every call.
        /// </summary>
        private ObjectManager<int, CPF.Drawing.Font> fontCache;
        /// <summary>
        /// Static, so brushes are shared across all renderer instances and live as long as the
        /// type.
        /// </summary>
        private static ObjectManager<Color, CPF.Drawing.SolidColorBrush> brushCache = new ObjectManager<Color, CPF.Drawing.SolidColorBrush>();
        /// <summary>
        /// Kept apart from brushCache because the same key color maps to a translucent brush here.
        /// </summary>
        private static ObjectManager<Color, CPF.Drawing.SolidColorBrush> selectionBrushCache = new ObjectManager<Color, CPF.Drawing.SolidColorBrush>();
        private CPF.Drawing.DrawingContext drawingContext;
        /// <summary>
        /// One entry per content string. A later call with a different width, font, size or emotion
        /// map overwrites it.
        /// </summary>
        private ObjectManager<string, EmotionText> emotionTextCache;

        /// <summary>
        /// Each value is cast to an image: a value of another type throws InvalidCastException.
        /// Copying into a new dictionary means later changes to the caller's dictionary do not
        /// reach this renderer.
        /// </summary>
        public TextEmotionRenderer(Dictionary<int, object> emotionImageDict)
        {
            placeholderText = StringTable.dIWMYTDhvq(15882);
            fontCache = new ObjectManager<int, CPF.Drawing.Font>();
            emotionTextCache = new ObjectManager<string, EmotionText>();
            var images = new Dictionary<int, CPF.Drawing.Image>();
            foreach (var pair in emotionImageDict)
            {
                images.Add(pair.Key, (CPF.Drawing.Image)pair.Value);
            }
            emotionImages = images;
        }

        /// <summary>
        /// Must run before any drawing. A null argument passes the cast but then throws
        /// NullReferenceException on the AntialiasMode assignment.
        /// </summary>
        public void SetDrawingContext(object context)
        {
            drawingContext = (CPF.Drawing.DrawingContext)context;
            drawingContext.AntialiasMode = CPF.Drawing.AntialiasMode.LowQuality;
        }

        /// <summary>
        /// Left empty: measuring goes through the drawing context's DrawingFactory or TextMeasurer
        /// instead.
        /// </summary>
        public void SetComputeGraphics(object graphics)
        {
        }

        /// <summary>
        /// The loop body runs only once. It either finds a cached brush or creates one, caches it
        /// and exits because the brush is now non-null. The source alpha is kept.
        /// </summary>
        private CPF.Drawing.SolidColorBrush GetBrush(Color color)
        {
            CPF.Drawing.SolidColorBrush brush = null;
            while (brush == null)
            {
                brush = brushCache.Get(color);
                if (brush == null)
                {
                    brush = new CPF.Drawing.SolidColorBrush(CPF.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B));
                    brushCache.Add(color, brush);
                }
            }
            return brush;
        }

        /// <summary>
        /// Alpha is fixed at 66 of 255, about 26% opacity, so the highlight lets the text under it
        /// show. The color's own alpha is ignored.
        /// </summary>
        private CPF.Drawing.SolidColorBrush GetSelectionBrush(Color color)
        {
            CPF.Drawing.SolidColorBrush brush = null;
            while (brush == null)
            {
                brush = selectionBrushCache.Get(color);
                if (brush == null)
                {
                    brush = new CPF.Drawing.SolidColorBrush(CPF.Drawing.Color.FromArgb(66, color.R, color.G, color.B));
                    selectionBrushCache.Add(color, brush);
                }
            }
            return brush;
        }

        /// <summary>
        /// A null name falls back to the configured text font. A cached font is reused only when
        /// its size is nonzero and its family matches the requested name.
        /// </summary>
        private CPF.Drawing.Font GetFont(int fontSize, string fontName = null)
        {
            if (fontName == null)
            {
                fontName = SelneVex.Extensions.ChatRendering.RenderSettings.TextFontName;
            }

            CPF.Drawing.Font font = fontCache.Get(fontSize);
            if (font.FontSize == 0 || font.FontFamily != fontName)
            {
                font = new CPF.Drawing.Font(fontName, fontSize, CPF.Drawing.FontStyles.Regular);
                fontCache.Add(fontSize, font);
            }
            return font;
        }

        /// <summary>
        /// The loop runs at most once because of the break, and it acts as a null check on the
        /// context. A maxWidth of 0 or less becomes 10000, so a call with maxWidth 0 draws in
        /// effect without wrapping.
        /// </summary>
        public void DrawString(Color color, Point location, string text, int fontSize, int maxWidth = 0, string fontName = null)
        {
            while (drawingContext != null)
            {
                var brush = GetBrush(color);
                if (fontName == null)
                {
                    fontName = SelneVex.Extensions.ChatRendering.RenderSettings.TextFontName;
                }
                while (maxWidth <= 0)
                {
                    maxWidth = 10000;
                }
                drawingContext.DrawString(new CPF.Drawing.Point(location.X, location.Y), brush, text, GetFont(fontSize, fontName), CPF.Drawing.TextAlignment.Left, maxWidth);
                break;
            }
        }

        /// <summary>
        /// Converts the integer rectangle and delegates, so both overloads share the same type and
        /// null checks.
        /// </summary>
        public void DrawImage(object image, Rectangle bounds)
        {
            var rect = new CPF.Drawing.Rect(bounds.X, bounds.Y, bounds.Width, bounds.Height);
            while (true)
            {
                DrawImageInRect(image, rect); return;
            }
        }

        /// <summary>
        /// Returns without drawing when the object is not an image (null included) or the context
        /// is missing. The source rectangle covers the whole image, so the image is scaled to fit
        /// bounds at full opacity.
        /// </summary>
        public void DrawImageInRect(object image, CPF.Drawing.Rect bounds)
        {
            CPF.Drawing.Image picture;
            while ((picture = image as CPF.Drawing.Image) == null || drawingContext == null)
            {
                return;
            }
            drawingContext.DrawImage(picture, bounds, new CPF.Drawing.Rect(0f, 0f, picture.Width, picture.Height), 1f);
        }

        public void FillEllipse(Color color, Point center, int radiusX, int radiusY)
        {
            while (drawingContext != null)
            {
                CPF.Drawing.SolidColorBrush brush = GetBrush(color);
                drawingContext.FillEllipse(brush, new CPF.Drawing.Point(center.X, center.Y), radiusX, radiusY);
                return;
            }
        }

        public void FillRectangle(Color color, Rectangle bounds)
        {
            while (drawingContext != null)
            {
                drawingContext.FillRectangle(GetBrush(color), new CPF.Drawing.Rect(bounds.X, bounds.Y, bounds.Width, bounds.Height));
                return;
            }
        }

        /// <summary>
        /// The three points form one closed figure, filled with the cached brush for the color.
        /// Nothing is stroked.
        /// </summary>
        public void FillTriangle(Color color, Point first, Point second, Point third)
        {
            CPF.Drawing.PathGeometry path;
            while (drawingContext != null)
            {
                path = new CPF.Drawing.PathGeometry();
                path.BeginFigure(first.X, first.Y);
                path.LineTo(second.X, second.Y);
                path.LineTo(third.X, third.Y);
                path.EndFigure(true);
                drawingContext.FillPath(GetBrush(color), path);
                break;
            }
        }

        /// <summary>
        /// Only the arc is stroked, 2 units wide, with rotation 0. The figure is left open, so no
        /// chord is drawn.
        /// </summary>
        public void DrawArc(Color color, int radius, Point start, Point end, bool isClockwise)
        {
            while (drawingContext != null)
            {
                var path = new CPF.Drawing.PathGeometry();
                path.BeginFigure(start.X, start.Y);
                path.ArcTo(new CPF.Drawing.Point(end.X, end.Y), new CPF.Drawing.Size(radius, radius), 0f, isClockwise, false);
                drawingContext.DrawPath(GetBrush(color), new CPF.Drawing.Stroke(2f), path);
                break;
            }
        }

        /// <summary>
        /// Center, then start, then the arc to end, then closing back to the center: this fills a
        /// pie slice rather than a segment.
        /// </summary>
        public void FillArc(Color color, int radius, Point center, Point start, Point end, bool isClockwise)
        {
            CPF.Drawing.PathGeometry path;
            while (drawingContext != null)
            {
                path = new CPF.Drawing.PathGeometry();
                path.BeginFigure(center.X, center.Y);
                path.LineTo(start.X, start.Y);
                path.ArcTo(new CPF.Drawing.Point(end.X, end.Y), new CPF.Drawing.Size(radius, radius), 0f, isClockwise, false);
                path.EndFigure(true);
                drawingContext.FillPath(GetBrush(color), path);
                break;
            }
        }

        /// <summary>
        /// Returns 0x0 for null or empty text, or when there is no context. It always measures with
        /// the configured font name, and the result is truncated to whole pixels.
        /// </summary>
        public Size ComputeStringRenderSize(string text, int fontSize)
        {
            var size = new Size(0, 0);
            while (drawingContext != null && !string.IsNullOrEmpty(text))
            {
                CPF.Drawing.Font font = GetFont(fontSize);
                CPF.Drawing.Size measured = drawingContext.DrawingFactory.MeasureString(text, font);
                size = new Size((int)measured.Width, (int)measured.Height);
                break;
            }
            return size;
        }

        /// <summary>
        /// Same as above but wraps at maxWidth, so the height grows with the number of wrapped
        /// lines.
        /// </summary>
        public Size ComputeStringRenderSize(string text, int fontSize, int maxWidth)
        {
            var size = new Size(0, 0);
            while (drawingContext != null && !string.IsNullOrEmpty(text))
            {
                CPF.Drawing.Font font = GetFont(fontSize);
                CPF.Drawing.Size measured = drawingContext.DrawingFactory.MeasureString(text, font, maxWidth);
                size = new Size((int)measured.Width, (int)measured.Height);
                break;
            }
            return size;
        }

        /// <summary>
        /// Measures the display string built by GetEmotionText, including placeholders and inserted
        /// breaks, rather than the raw content, so the size matches what RenderTextEmotion draws.
        /// </summary>
        public Size ComputeTextEmotionRenderSize(string text, int fontSize, Size maxSize, int maxWidth, string content, Dictionary<uint, uint> emotions)
        {
            var emotionText = GetEmotionText(fontSize, maxSize.Width, content, emotions, maxWidth);
            return this.ComputeStringRenderSize(emotionText.pPu43jy7Ow(), fontSize, maxWidth);
        }

        /// <summary>
        /// Draws the full display string first, then, for each emotion in offset order, measures
        /// the text before it, shifts right by ComputeEmotionOffset and paints the image over the
        /// placeholder.
        /// </summary>
        public void RenderTextEmotion(Color emotionBackColor, Color textColor, Point location, string text, int fontSize, Size maxSize, int maxWidth, string content, Dictionary<uint, uint> emotions)
        {
            var origin = new CPF.Drawing.Point(location.X, location.Y);
            // Emotion images are square and three pixels larger than the font size: fontSize 12
            // gives 15x15.
            var emotionSize = new CPF.Drawing.Size(fontSize + 3, fontSize + 3);
            // With no emotions, the raw content is drawn as is and no display string is built or
            // cached.
            if (emotions == null || emotions.Count == 0)
            {
                this.DrawString(textColor, location, content, fontSize, maxWidth);
                return;
            }

            var backBrush = GetBrush(emotionBackColor);
            var emotionText = GetEmotionText(fontSize, emotionSize.Width, content, emotions, maxWidth);
            var displayText = emotionText.pPu43jy7Ow();
            DrawString(textColor, location, displayText, fontSize, maxWidth);
            var positions = emotionText.w1a4TJyxUm();
            // Sorting puts the images in reading order, matching the order of the display string.
            var offsets = new List<uint>(positions.Keys);
            offsets.Sort((x, y) => x.CompareTo(y));
            var emotionPoint = new CPF.Drawing.Point(origin.X, origin.Y);
            // start is never advanced, so each textBefore is the whole prefix up to an emotion.
            // Offsets 5 and 12 give prefixes of length 5 and 12, and each prefix's measured end
            // locates its image.
            uint start = 0;
            for (int index = 0; index < offsets.Count; index++)
            {
                var length = offsets[index] - start;
                var textBefore = displayText.Substring((int)start, (int)length);
                emotionPoint = GetTextEndPoint(origin, textBefore, fontSize, maxWidth);
                float offsetX = ComputeEmotionOffset(emotionSize.Width, fontSize);
                emotionPoint.X = emotionPoint.X + offsetX;
                // positions holds display-string indices mapped to emotion ids. An id not in
                // emotionImages throws here.
                DrawEmotion(origin, emotionImages[(int)positions[offsets[index]]], emotionPoint, emotionSize, fontSize, textBefore, backBrush);
            }
        }

        /// <summary>
        /// Measures placeholder, table string and placeholder at width 188, then returns half the
        /// bounds' X minus half the emotion width. For X = 20 and width 15 this gives 10 - 7.5 =
        /// 2.5.
        /// </summary>
        private float ComputeEmotionOffset(float emotionWidth, int fontSize)
        {
            var placeholderBounds = TextMeasurer.MeasureTextBounds(placeholderText + StringTable.dIWMYTDhvq(15888) + placeholderText, GetFont(fontSize), 188);
            float offset = (float)(placeholderBounds.X / 2 - emotionWidth / 2);
            return offset;
        }

        /// <summary>
        /// If the prefix ends with the table string that GetEmotionText inserts before a wrapping
        /// emotion, the image moves to the start of the next line: x becomes origin.X and y grows
        /// by one line height.
        /// </summary>
        private void DrawEmotion(CPF.Drawing.Point origin, CPF.Drawing.Image image, CPF.Drawing.Point location, CPF.Drawing.Size size, int fontSize, string textBefore, CPF.Drawing.Brush backBrush)
        {
            var lineBreak = false;
            if (textBefore.EndsWith(StringTable.dIWMYTDhvq(524)))
            {
                lineBreak = true;
            }
            CPF.Drawing.Font font = GetFont(fontSize, null);
            var lineHeight = (int)font.DefaultLineHeight;
            if (lineBreak)
            {
                var x = origin.X;
                var y = (float)(location.Y + lineHeight);
                location = new CPF.Drawing.Point(x, y);
            }
            // The background rectangle is painted before the image, so the image sits on
            // emotionBackColor over the placeholder text drawn earlier. Its height uses the
            // configured font size plus 3, not fontSize.
            var placeholderBounds = TextMeasurer.MeasureTextBounds(placeholderText + StringTable.dIWMYTDhvq(15888) + placeholderText, GetFont(fontSize), 199);
            drawingContext.FillRectangle(backBrush, new CPF.Drawing.Rect(location, new CPF.Drawing.Size(placeholderBounds.X, SelneVex.Extensions.ChatRendering.RenderSettings.TextFontSize + 3)));
            DrawImageInRect(image, new CPF.Drawing.Rect(location, size));
        }

        /// <summary>
        /// An empty prefix yields the origin moved down one pixel instead of a measured point.
        /// </summary>
        private CPF.Drawing.Point GetTextEndPoint(CPF.Drawing.Point origin, string text, int fontSize, double maxWidth)
        {
            var end = new CPF.Drawing.Point(origin.X, origin.Y + 1);
            if (string.IsNullOrEmpty(text))
            {
                return end;
            }
            end = MeasureTextEnd(origin, text, GetFont(fontSize), (float)maxWidth);
            return end;
        }

        /// <summary>
        /// Returns the top-right corner of the wrapped text's bounds, moved from text-local
        /// coordinates into the origin's space. The loop exits on its first pass.
        /// </summary>
        public CPF.Drawing.Point MeasureTextEnd(CPF.Drawing.Point origin, string text, CPF.Drawing.Font font, float maxWidth)
        {
            CPF.Drawing.Rect bounds;
            CPF.Drawing.Point end;
            while (true)
            {
                bounds = TextMeasurer.MeasureTextBounds(text, font, maxWidth);
                CPF.Drawing.Point topRight = bounds.TopRight;
                topRight.Offset(origin.X, origin.Y);
                end = topRight;
                return end;
            }
        }

        /// <summary>
        /// Returns an empty string when start and end coincide. Otherwise it highlights the
        /// selected range and returns its text, with emotions written as codes.
        /// </summary>
        public string RenderTextEmotionSelected(Color textColor, Point location, string text, int fontSize, Size maxSize, int maxWidth, string content, Dictionary<uint, uint> emotions, Point selectionStart, Point selectionEnd, Color selectionColor)
        {
            CPF.Drawing.Font font = GetFont(fontSize, null);
            var lineHeight = (int)font.DefaultLineHeight;
            var origin = new CPF.Drawing.Point(location.X, location.Y);
            var startPoint = new CPF.Drawing.Point(selectionStart.X, selectionStart.Y);
            var endPoint = new CPF.Drawing.Point(selectionEnd.X, selectionEnd.Y);
            var emotionText = GetEmotionText(fontSize, maxSize.Width, content, emotions, maxWidth);
            var displayText = emotionText.pPu43jy7Ow();
            while (!startPoint.Equals(endPoint))
            {
                var low = 0;
                var high = displayText.Length;
                var startIndex = -1;
                // forward is true when the selection start is not after its end, meaning the user
                // dragged toward later text.
                var forward = !IsAfter(startPoint, endPoint, lineHeight);
                // A start point past the end of all text clamps to the text length, and a start
                // before the origin clamps to 0. The origin check runs second, so it wins when
                // both hold.
                CPF.Drawing.Point textEnd = MeasureTextEnd(origin, displayText, font, maxWidth);
                if (!IsAfter(textEnd, startPoint, lineHeight))
                {
                    startIndex = displayText.Length;
                }

                if (IsAfter(origin, startPoint, lineHeight))
                {
                    startIndex = 0;
                }

                if (startIndex == -1)
                {
                    // Binary search over [low, high) for the character under the start point. It
                    // runs only when neither clamp applied.
                    startIndex = this.FindCharIndexAt(displayText, origin, startPoint, forward, ref low, ref high, font, maxWidth);
                }

                int endIndex = this.FindCharIndexAt(displayText, origin, endPoint, forward, ref low, ref high, font, maxWidth);
                // Orders the two indices so low <= high, whatever the drag direction.
                if (startIndex < endIndex)
                {
                    low = startIndex;
                    high = endIndex;
                }
                else
                {
                    low = endIndex;
                    high = startIndex;
                }

                var positions = emotionText.w1a4TJyxUm();
                Dictionary<uint, uint>.KeyCollection keys = positions.Keys;
                var lowAdjusted = false;
                var highAdjusted = false;
                // Snaps the range to whole emotions, which each take two display characters from
                // their key. With key 7, low 8 becomes 7 and high 8 becomes 9. Only the first
                // matching key adjusts each end.
                foreach (var key in keys)
                {
                    if (key < low && low < key + 2 && !lowAdjusted)
                    {
                        low = (int)key;
                        lowAdjusted = true;
                    }

                    if (key < high && high < key + 2 && !highAdjusted)
                    {
                        high = (int)key + 2;
                        highAdjusted = true;
                    }
                }

                var selectionBrush = GetSelectionBrush(selectionColor);
                // ComputeCharacterBounds returns the rectangles covering characters [low, high),
                // one per wrapped line span, and each is filled with the translucent brush.
                ObjectManager<float, CPF.Drawing.Rect> selectionRects = TextMeasurer.ComputeCharacterBounds(displayText, origin, font, maxWidth, low, high);
                List<CPF.Drawing.Rect> rects = selectionRects.GetAll();
                foreach (CPF.Drawing.Rect rect in rects)
                {
                    drawingContext.FillRectangle(selectionBrush, rect);
                }

                // Copies characters up to high. When the character with code 26408 follows a '!'
                // at a recorded emotion position, both characters are swapped for a table-string
                // code holding the id padded to three digits, so id 7 becomes "007" between the
                // two table strings.
                var builder = new StringBuilder();
                for (var index = 0; index < displayText.Length; index++)
                {
                    if (!(index < high))
                    {
                        break;
                    }

                    builder.Append(displayText[index].ToString());
                    if (index >= low && index < high)
                    {
                        if (displayText[index] == 26408 && !(index - 1 < 0) && displayText[index - 1] == '!' && positions.ContainsKey((uint)(index - 1)))
                        {
                            var emotionId = positions[(uint)(index - 1)];
                            var code = StringTable.dIWMYTDhvq(15834) + emotionId.ToString()
                                                                                .PadLeft(3, '0') + StringTable.dIWMYTDhvq(15840);
                            builder.Remove(builder.Length - 2, 2);
                            builder.Append(code);
                        }
                    }
                }

                // Drops the unselected prefix, then removes the table string that GetEmotionText
                // inserts for wrapping, so the returned text carries no layout breaks.
                string result = builder.ToString().Remove(0, low);
                result = result.Replace(StringTable.dIWMYTDhvq(524), "");
                return result;
            }

            return "";
        }

        /// <summary>
        /// Returns false when either map is null, even if both are. A shared reference is equal,
        /// and otherwise counts and every key-value pair must match.
        /// </summary>
        public static bool AreEmotionMapsEqual(Dictionary<uint, uint> first, Dictionary<uint, uint> second)
        {
            if (first == null || second == null)
            {
                return false;
            }
            if (first == second)
            {
                return true;
            }
            if (!(first.Count == second.Count))
            {
                return false;
            }

            foreach (KeyValuePair<uint, uint> pair in first)
            {
                if (!second.ContainsKey(pair.Key))
                {
                    return false;
                }
                if (!second[pair.Key].Equals(pair.Value))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The width actually used is always fontSize + 3, whatever is passed in. A cached entry is
        /// returned when the emotion map is non-null and empty, or when width, configured font,
        /// size and emotion map all match. A null map never matches, so it is rebuilt on every
        /// call.
        /// </summary>
        private EmotionText GetEmotionText(int fontSize, double emotionWidth, string content, Dictionary<uint, uint> emotions, int maxWidth)
        {
            emotionWidth = fontSize + 3;
            EmotionText cached = emotionTextCache.Get(content);
            if (cached != null)
            {
                if (emotions != null && emotions.Count == 0)
                {
                    return cached;
                }
                var sameWidth = maxWidth == cached.u9N4G2jKfY();
                if (sameWidth)
                {
                    var sameFont = cached.zVd4EBJ5mt() == SelneVex.Extensions.ChatRendering.RenderSettings.TextFontName;
                    if (sameFont)
                    {
                        bool sameSize = cached.XBh4cd6RN1() == fontSize;
                        if (sameSize)
                        {
                            bool sameEmotions = AreEmotionMapsEqual(emotions, cached.TYu4D8ubdT());
                            if (sameEmotions)
                            {
                                return cached;
                            }
                        }
                    }
                }
            }

            // The builder starts as the content, so without emotions the display string equals the
            // content.
            StringBuilder builder = new StringBuilder(content);
            Dictionary<uint, uint> emotionCopy = new Dictionary<uint, uint>();
            Dictionary<uint, uint> displayPositions = new Dictionary<uint, uint>();
            if (emotions != null)
            {
                var offsets = new List<uint>();
                foreach (uint key in emotions.Keys)
                {
                    emotionCopy.Add(key, emotions[key]);
                    offsets.Add(key);
                }

                if (emotionCopy.Count > 0)
                {
                    builder.Length = 0;
                    offsets.Sort((x, y) => x.CompareTo(y));
                    // Each pass appends the content between the previous offset + 1 and this
                    // offset, skipping the character at each offset. For content "ab?cd" with an
                    // emotion at 2, this appends "ab", the placeholder, then the tail "cd". An
                    // offset past the content length throws ArgumentOutOfRangeException.
                    for (var index = 0; index < emotionCopy.Keys.Count; index++)
                    {
                        uint segmentStart;
                        if (index == 0)
                        {
                            segmentStart = 0;
                        }
                        else
                        {
                            segmentStart = offsets[index - 1] + 1;
                        }

                        uint segmentLength = offsets[index] - segmentStart;
                        string segment = content.Substring((int)segmentStart, (int)segmentLength);
                        builder.Append(segment);
                        // The wrap test runs before the placeholder is appended. If adding an
                        // emotion would push the text onto a new line, the break string goes in
                        // first, so the emotion starts the next line.
                        var wraps = WrapsWithEmotion(SelneVex.Extensions.ChatRendering.RenderSettings.TextFontName, fontSize, builder.ToString(), maxWidth, emotionWidth);
                        if (wraps)
                        {
                            builder.Append(StringTable.dIWMYTDhvq(524));
                        }

                        builder.Append(placeholderText + StringTable.dIWMYTDhvq(15888));
                        uint emotionId = emotionCopy[offsets[index]];
                        // Recorded as an index into the display string, pointing at its last two
                        // characters, not into content. Drawing and selection look emotions up by
                        // these display indices.
                        int position = builder.ToString().Length - 2;
                        displayPositions.Add((uint)position, emotionId);
                        // After the last emotion, the rest of the content is appended. When the
                        // last offset is the final character, nothing remains to add.
                        if (index == offsets.Count - 1)
                        {
                            uint last = offsets[offsets.Count - 1];
                            if (last < content.Length)
                            {
                                string rest = content.Substring((int)last + 1, (int)(content.Length - last - 1));
                                if (last < content.Length - 1)
                                {
                                    builder.Append(rest);
                                }
                            }
                        }
                    }
                }
            }

            string display = builder.ToString();
            // The cache entry stores width, font name and size along with both maps, so the next
            // call can check whether it still fits.
            cached = new EmotionText(content, emotions, display, displayPositions, maxWidth, SelneVex.Extensions.ChatRendering.RenderSettings.TextFontName, fontSize);
            emotionTextCache.Add(content, cached);
            return cached;
        }

        /// <summary>
        /// Recursive binary search for the character index nearest target. It returns high when
        /// target lies inside the whole text's bounds, more than a line below its top, or right of
        /// its left edge and not above it. Once the range is one wide, it returns high - 1 when
        /// moving forward and low otherwise.
        /// </summary>
        private int FindCharIndexAt(string text, CPF.Drawing.Point location, CPF.Drawing.Point target, bool forward, ref int low, ref int high, CPF.Drawing.Font font, int maxWidth)
        {
            var lineHeight = (int)font.DefaultLineHeight;
            CPF.Drawing.Rect whole = TextMeasurer.MeasureTextBounds(text, font, maxWidth);
            var wholeOrigin = new CPF.Drawing.Point(whole.X, whole.Y);
            wholeOrigin.Offset(location.X, location.Y);
            whole.X = wholeOrigin.X;
            whole.Y = wholeOrigin.Y;
            if (whole.Contains(target) || whole.Y + lineHeight < target.Y || (whole.X < target.X && whole.Y <= target.Y))
            {
                return high;
            }

            if (high - low == 1 || low - high == 1)
            {
                if (forward)
                {
                    return high - 1;
                }
                return low;
            }

            int middle = low + (high - low) / 2;
            CPF.Drawing.Rect part = TextMeasurer.MeasureTextBounds(text.Substring(0, middle), font, maxWidth);
            var partOrigin = new CPF.Drawing.Point(part.X, part.Y);
            partOrigin.Offset(location.X, location.Y);
            part.X = partOrigin.X;
            part.Y = partOrigin.Y;
            // Compares the target against the horizontal middle of the top edge of the prefix
            // ending at middle. If that point is after the target, the search continues in the
            // lower half, otherwise in the upper half.
            var partCenter = new CPF.Drawing.Point((part.Right - part.Left) / 2 + part.Left, part.Y);
            bool isAfter = IsAfter(partCenter, target, lineHeight);
            if (isAfter)
            {
                return FindCharIndexAt(text, location, target, false, ref low, ref middle, font, maxWidth);
            }

            return FindCharIndexAt(text, location, target, true, ref middle, ref high, font, maxWidth);
        }

        /// <summary>
        /// A point is after the reference when it is lower, and before it when more than one line
        /// above. Otherwise the two count as one line and X decides. With lineHeight 16 and
        /// reference Y 120, a point at Y 100 is before and one at Y 110 compares by X.
        /// </summary>
        private bool IsAfter(CPF.Drawing.Point point, CPF.Drawing.Point reference, int lineHeight)
        {
            if (point.Y > reference.Y)
            {
                return true;
            }

            if (point.Y + lineHeight < reference.Y)
            {
                return false;
            }

            return point.X > reference.X;
        }

        /// <summary>
        /// Measures the text with and without a placeholder pair appended at the same width. Any
        /// change in the bounds' Y counts as the emotion wrapping to a new line.
        /// </summary>
        private bool WrapsWithEmotion(string fontName, int fontSize, string text, int maxWidth, double emotionWidth)
        {
            CPF.Drawing.Rect textBounds; CPF.Drawing.Rect withEmotionBounds;
            while (true)
            {
                textBounds = TextMeasurer.MeasureTextBounds(text, GetFont(fontSize), maxWidth);
                withEmotionBounds = TextMeasurer.MeasureTextBounds(
                    text + placeholderText + StringTable.dIWMYTDhvq(15888) + placeholderText, GetFont(fontSize),
                    maxWidth);
                break;
            }

            var wraps = !(textBounds.Y - withEmotionBounds.Y == 0);
            return wraps;
        }
    }
}
