/*
 * Draws chat text with inline emotion images onto a CPF drawing context, and measures such text
 * through adapter methods that take System.Drawing types. Callers first call SetDrawingContext;
 * until then most draw and measure calls return early or give zero. Rich text is parsed into plain
 * text plus a map from character index to emotion id. Text and images are laid out in one pass,
 * then the whole text is drawn once with each emotion's character replaced by ideographic spaces
 * wide enough to leave a gap where its image went. Brushes are cached per color in a static cache
 * that all instances share.
 */
using System;
using System.Collections.Generic;

namespace ChatRenderingImpl {
    using CPF.Drawing;

    using ESBasic.ObjectManagement.Managers;

    using SelneVex.Extensions.ChatRendering;

    internal class EmotionChatRenderer : ISysRender, IRender
    {
        /// <summary>
        /// Images keyed by emotion id, which is the value side of the index-to-id maps;
        /// RenderTextEmotion indexes this directly, so an unknown id throws.
        /// </summary>
        public Dictionary<int, Image> EmotionImages;

        /// <summary>
        /// Vertical step in pixels used when an emotion wraps to a new line, and the same-line band
        /// in IsAfter.
        /// </summary>
        private double lineHeight;

        private Font defaultFont;

        private double placeholderWidth;

        /// <summary>
        /// Static, so every renderer instance reuses the same brush for a given System.Drawing
        /// color.
        /// </summary>
        private static ObjectManager<System.Drawing.Color, SolidColorBrush> brushManager = new ObjectManager<System.Drawing.Color, SolidColorBrush>();

        /// <summary>
        /// Null until SetDrawingContext runs; the drawing and measuring methods check it before
        /// use.
        /// </summary>
        private DrawingContext drawingContext;

        public EmotionChatRenderer(Dictionary<int, object>
                                      emotions) {
            this.lineHeight = 18;

            defaultFont = new Font(

            "微软雅黑", 14.0f, FontStyles.Regular);

            placeholderWidth = 0;

            Dictionary<int, Image> images = new Dictionary<int, Image>();

            // A null map leaves an empty image table; a value that is not an Image fails the cast
            // here.
            if (emotions != null) {
                foreach (KeyValuePair<int, object> pair in emotions)
                    images.Add(pair.Key, (Image)pair.Value);
            }

            EmotionImages = images;
        }

        public void SetDrawingContext(object
                                      context) {
            drawingContext = (DrawingContext)context;

            drawingContext.AntialiasMode = AntialiasMode.AntiAlias;

            // Width of one full-width space at size 14, measured only once a context exists.
            placeholderWidth = MeasureTextWidth(
                                   "\u3000", 14);
        }

        private SolidColorBrush GetBrush(System.Drawing.Color
                                           color) {
            // A miss returns null here, so a brush is created once and stored under the same color
            // key.
            SolidColorBrush brush = brushManager.Get(color);

            if (brush == null) {
                brush = new SolidColorBrush(

                   CPF.Drawing.Color.FromArgb(color.A, color.R, color.G,
                                               color.B));
                brushManager.Add(color, brush);
            }

            return brush;
        }

        private Font CreateFont(int
                                   size) {
            return new Font(

            "微软雅黑", size, FontStyles.Regular);
        }

        public void DrawString(System.Drawing.Color
                               color, System.Drawing.Point location, string text, int fontSize,
                               int maxWidth = 0) {
            // The brush is fetched and cached even when there is no context to draw on.
            SolidColorBrush brush = GetBrush(color);

            if (drawingContext == null)
                return;

            // Zero or negative means no wrap limit, which becomes a very wide layout box of 10000.
            if (maxWidth <= 0)
                maxWidth = 10000;

            drawingContext.DrawString(

                              new CPF.Drawing.Point(location.X, location.Y),
                              brush, text, CreateFont(fontSize), TextAlignment.Left, maxWidth, new TextDecoration(), float.MaxValue,
                              TextTrimming.None,
                              new Stroke(), null);
        }

        public void DrawImage(object image, System.Drawing.Rectangle bounds) {
            Rect rect = new Rect(bounds.X, bounds.Y, bounds.Width, bounds.Height);

            DrawImageInRect(image, rect);
        }

        public void DrawImageInRect(object image, Rect bounds) {
            if (drawingContext == null) return;

            Image picture = image as Image;

            if (picture == null) return;

            // The source rectangle is the whole image, so it is scaled to fit bounds at full
            // opacity.
            drawingContext.DrawImage(picture, bounds, new Rect(0, 0, picture.Width, picture.Height), 1);
        }

        public void FillEllipse(System.Drawing.Color
                                color, System.Drawing.Point center, int radiusX, int radiusY )
        {
            if (drawingContext == null) return;

            drawingContext.FillEllipse(GetBrush(

                                    color), new Point(center.X, center.Y), radiusX, radiusY);
        }

        public void FillRectangle(System.Drawing.Color
                                  color, System.Drawing.Rectangle bounds) {
            if (drawingContext == null)
                return;

            drawingContext.FillRectangle(GetBrush(

                                      color),

                                     new Rect(bounds.X, bounds.Y, bounds.Width, bounds.Height));
        }

        public void FillTriangle(System.Drawing.Color
                                 color, System.Drawing.Point first, System.Drawing.Point second, System.Drawing.Point third) {
        }

        public System.Drawing.Size ComputeStringRenderSize(string
                                            text, int fontSize) {
            // Empty text and a missing context both measure as 0×0.
            if (drawingContext == null|| string.IsNullOrEmpty(text)) {
                return new System.Drawing.Size(0, 0);
            }

            CPF.Drawing.Size measured = drawingContext.DrawingFactory.MeasureString(text, CreateFont(fontSize));

            // Fractions are truncated, so a measured width of 37.8 becomes 37.
            return new System.Drawing.Size((int)measured.Width, (int)measured.Height);
        }

        public System.Drawing.Size ComputeStringRenderSize(string text, int fontSize, int maxWidth) {
            if (drawingContext == null||

                   string.IsNullOrEmpty(text)) {
                return new System.Drawing.Size(0, 0);
            }

            CPF.Drawing.Size measured = drawingContext.DrawingFactory.MeasureString(text, CreateFont(fontSize), maxWidth);

            return new System.Drawing.Size((int)measured.Width, (int)measured.Height);
        }

        public System.Drawing.Size ComputeTextEmotionRenderSize(int fontSize, System.Drawing.Size emotionSize, int maxWidth, string text,
                                                 Dictionary<uint, uint> emotions) {
            SolidColorBrush brush = GetBrush(System.Drawing.Color.Black);

            // Measuring the padded string gives the same wrapping as drawing, since
            // RenderTextEmotion draws this same padded text.
            string padded = ReplaceEmotionsWithPadding(fontSize, emotionSize.Width, text, emotions);

            return ComputeStringRenderSize(padded, fontSize, maxWidth);
        }

        public void DrawTextWithEmotions(System.Drawing.Color color, System.Drawing.Point location, int fontSize,
                               System.Drawing.Size emotionSize, int maxWidth, string richText) {
            Dictionary<uint, uint> emotions;

            // The parser returns plain text and fills emotions with character index to emotion id.
            string text = ChatRenderFactory.ParseEmotionRichText(richText, out emotions);

            RenderTextEmotion(color, location, fontSize, emotionSize, maxWidth, text, emotions);
        }

        public void RenderTextEmotion(System.Drawing.Color
                                      color, System.Drawing.Point location, int fontSize, System.Drawing.Size emotionSize, int maxWidth, string text,
                                      Dictionary<uint, uint>
                                      emotions) {
            Point origin = new Point(location.X, location.Y);

            CPF.Drawing.Size imageSize = new CPF.Drawing.Size(emotionSize.Width, emotionSize.Height);

            // With no emotions the text is drawn as plain wrapped text and no layout pass is
            // needed.
            if (emotions == null ||

                emotions.Count == 0) {
                DrawString(color, location, text, fontSize, maxWidth);
            }
            else {
                SolidColorBrush brush = GetBrush(color);

                // Keys are the indexes of the characters that stand for emotions, and every one
                // must be less than text.Length. Sorting lets segments be cut left to right; for
                // text "ab#c#d" with keys 2 and 4 the segments are "ab", "c" and "d", and the two
                // # characters are skipped.
                List<uint> positions = new List<uint>(emotions.Keys);

                positions.Sort((x, y) => x.CompareTo(y));

                Point current = new Point(origin.X, origin.Y);

                List<string> segments = new List<string>();

                for (int index = 0; index < positions.Count; index++) {
                    // The previous emotion's character is skipped by starting one past it;
                    // adjacent keys give an empty segment.
                    uint start = index == 0 ? 0 : positions[index - 1] + 1;

                    uint length = positions[index] - start;

                    string segment = text.Substring((int)start, (int)length);

                    segments.Add(segment);

                    // The pen is moved past the text only, without drawing it; text is drawn in
                    // one call at the end.
                    current = AdvanceAfterText(origin, current, segment, fontSize, maxWidth);

                    // The image is drawn at the pen position, and the pen moves past it or wraps.
                    current = DrawEmotion(origin, EmotionImages[(int)emotions[positions[index]]], current, imageSize, maxWidth);

                    // After the last emotion, the rest of the text after its character still moves
                    // the pen.
                    if (index == positions.Count - 1) {
                        start = positions[index] + 1;

                        length = (uint)text.Length - start;

                        segment = text.Substring((int)start, (int)length);

                        segments.Add(segment);

                        current = AdvanceAfterText(origin, current, segment, fontSize, maxWidth);
                    }
                }

                // The padding width uses the image width, so each gap matches the images placed
                // during layout.
                string padded = ReplaceEmotionsWithPadding(fontSize, imageSize.Width, text, emotions);

                DrawString(color, location, padded, fontSize, maxWidth);
            }
        }

        private Point DrawEmotion(Point origin, Image image, Point current, CPF.Drawing.Size size, double maxWidth) {
            // The image fits if its right edge stays inside the wrap width from origin. Example:
            // origin.X 0, maxWidth 200, current.X 190, width 24 gives 200 > 214 false, so it
            // wraps.
            if (origin.X + maxWidth > current.X + size.Width) {
                DrawImageInRect(image, new Rect(current, size));

                return new Point(current.X + size.Width, current.Y);
            }
            else {
                // On wrap the image is drawn at the left margin one image height lower; the pen
                // returned sits one lineHeight lower, cut to a whole pixel, just right of the
                // image.
                Point target = new Point(origin.X, current.Y + size.Height);

                DrawImageInRect(image, new Rect(target, size));

                float nextY = (int)(current.Y + lineHeight);

                return new Point(origin.X + size.Width, nextY);
            }
        }

        private Point AdvanceAfterText(Point
                                   origin, Point current, string text, int fontSize, double maxWidth) {
            Point next;

            // An empty segment, such as between adjacent emotions, leaves the pen unchanged.
            if (string.IsNullOrEmpty(text)) {
                next = current;
            }
            else {
                // Spaces as wide as the current offset are prepended and the text is measured from
                // the line start, so it wraps as if it continued that line. Example: offset 48
                // with a 14-pixel space gives ceil(48/14) = 4 spaces.
                double offset = current.X - origin.X;

                text = BuildPadding(fontSize, offset) + text;

                next = AdvanceTextPosition(new Point(origin.X, current.Y), text, CreateFont(fontSize), (float)maxWidth);
            }

            return next;
        }

        public Point AdvanceTextPosition(Point
                                   start, string text, Font font, float maxWidth) {
            // The text is measured inside maxWidth; the top-right corner of that box, shifted by
            // start, becomes the new pen position.
            Rect bounds = TextMeasurement.TextMeasurer.MeasureTextBounds(text, font, maxWidth);

            Point end = bounds.TopRight;

            end.Offset(start.X, start.Y);

            return end;
        }

        private double MeasureTextWidth(string
                                  text, int fontSize) {
            if (drawingContext == null||

                   string.IsNullOrEmpty(text)) {
                // With no context this returns 0, so SetDrawingContext must run before any padding
                // is built.
                return 0.0;
            }

            // A single character goes through the per-character measurer; longer strings use the
            // factory's string measurement.
            if (text.Length == 1)
                return TextMeasurement.TextMeasurer.MeasureCharWidth(text[0], CreateFont(fontSize));
            return drawingContext.DrawingFactory.MeasureString(text, CreateFont(fontSize)).Width;
        }

        public string BuildEmotionSelection(System.Drawing.Color
                                 color, System.Drawing.Point location, int fontSize, System.Drawing.Size emotionSize, int maxWidth, string text, System.Drawing.Point selectionStart, System.Drawing.Point selectionEnd,
                                 System.Drawing.Color selectionColor) {
            return "";
        }

        public string RenderTextEmotionSelected(System.Drawing.Color color, System.Drawing.Point location, int fontSize, System.Drawing.Size emotionSize, int maxWidth,
                                                string text, Dictionary<uint, uint> emotions, System.Drawing.Point selectionStart,
                                                System.Drawing.Point selectionEnd, System.Drawing.Color selectionColor) {
            return "";
        }

        private string ReplaceEmotionsWithPadding(int
                                     fontSize, double emotionWidth, string text, Dictionary<uint, uint> emotions) {
            // Empty or null emotions return the text unchanged.
            if (emotions != null && emotions.Count > 0) {
                List<uint> positions = new List<uint>(emotions.Keys);

                positions.Sort((x, y) => x.CompareTo(y));

                List<string> segments = new List<string>();

                // Segments are cut exactly as in RenderTextEmotion, so both methods agree on where
                // each emotion sits.
                for (int index = 0; index < positions.Count; index++) {
                    uint start = index == 0 ? 0 : positions[index - 1] + 1;

                    uint length = positions[index] - start;

                    string segment = text.Substring((int)start, (int)length);

                    segments.Add(segment);

                    if (index == positions.Count - 1) {
                        start = positions[index] + 1;

                        length = (uint)text.Length - start;

                        segment = text.Substring((int)start, (int)length);

                        segments.Add(segment);
                    }
                }

                string padding = BuildPadding(fontSize, emotionWidth);

                // The segments and the padding string are combined through
                // StringHelper.ContactString to form the padded text.
                text = ESBasic.Helpers.StringHelper.ContactString(segments, padding);
            }

            return text;
        }

        private string BuildPadding(int fontSize, double width) {
            double charWidth = MeasureTextWidth(

                                 "\u3000", fontSize);

            // Rounding up makes the gap at least as wide as the image. Example: width 24 with a
            // 14-pixel space gives ceil(1.71) = 2 spaces, 28 pixels; a width of 0 gives no spaces.
            int count = (int)Math.Ceiling(width / charWidth);

            string padding = "";

            for (int index = 0; index < count; index++) {
                padding += "\u3000";
            }

            return padding;
        }

        /// <summary>
        /// Orders two positions in reading order: a lower point is after, one more than lineHeight
        /// above is not, and otherwise the two are treated as the same line and compared by X.
        /// Example: first (50,10), second (30,20) gives 10 &gt; 20 false, 28 &lt; 20 false, then 50
        /// &gt; 30 true.
        /// </summary>
        private bool IsAfter(Point
                                   first, Point second) {
            bool result = false;

            if (first.Y > second.Y) {
                result = true;
            }
            else {
                if (first.Y + lineHeight < second.Y) {
                    result = false;
                }
                else {
                    if (first.X > second.X) {
                        result = true;
                    }
                    else {
                        result = false;
                    }
                }
            }

            return result;
        }
    }
}
