/*
 * Draws chat text in which emotion images stand in for marked characters, on a CPF drawing
 * context, and turns a selection over that text back into a copyable string. GetLayout converts
 * the source text and a map of source positions to emotion ids into render text. In it each keyed
 * character becomes the mark "●" plus three dots, and each span is recorded by the index of its
 * second dot. The layout is cached by text. RenderTextEmotion draws the render text, then paints a
 * background and an image over each span, placed by measuring the text before it.
 * RenderTextEmotionSelected reuses the same layout to hit-test selection points, fill the selected
 * character rectangles and rebuild the selected text with emotion codes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using App.Rendering.Text;
using ESBasic.ObjectManagement.Managers;
using SelneVex.Extensions.ChatRendering;
namespace EmotionTextRendering
{
	internal class EmotionTextRenderer : ISysRender, IRender
	{
		/// <summary>
		/// Placeholder written into render text for each emotion; the span is this mark plus "...",
		/// and measuring, selection widening and code rebuilding all rely on that four-character
		/// shape.
		/// </summary>
		private string emotionMark;
		/// <summary>
		/// Images by emotion id, looked up with the ids stored in the render-emotion map; an id
		/// with no entry makes the indexer in RenderTextEmotion throw.
		/// </summary>
		private Dictionary<int, CPF.Drawing.Image> emotionImages;
		/// <summary>
		/// Fonts are cached by size only; GetFont overwrites the entry when the family differs, so
		/// each size holds one family at a time.
		/// </summary>
		private ObjectManager<int, CPF.Drawing.Font> fontManager;
		/// <summary>
		/// Static, so every renderer instance shares the same opaque brushes per color.
		/// </summary>
		private static ObjectManager<Color, CPF.Drawing.SolidColorBrush> brushManager = new ObjectManager<Color, CPF.Drawing.SolidColorBrush>();
		private CPF.Drawing.DrawingContext drawingContext;
		/// <summary>
		/// Kept apart from brushManager because selection brushes get a fixed alpha, so one color
		/// used for both text and selection needs two distinct brushes.
		/// </summary>
		private static ObjectManager<Color, CPF.Drawing.SolidColorBrush> selectionBrushManager = new ObjectManager<Color, CPF.Drawing.SolidColorBrush>();
		/// <summary>
		/// Layouts keyed by source text; GetLayout decides whether a cached one still fits the
		/// request.
		/// </summary>
		private ObjectManager<string, EmotionTextLayout> layoutManager;
		/// <summary>
		/// A value that is not a CPF image makes the cast throw, so the constructor fails rather
		/// than storing it.
		/// </summary>
		public EmotionTextRenderer(Dictionary<int, object> emotions)
		{
			this.emotionMark = "●";
			this.fontManager = new ObjectManager<int, CPF.Drawing.Font>();
			this.layoutManager = new ObjectManager<string, EmotionTextLayout>();
			Dictionary<int, CPF.Drawing.Image> dictionary = new Dictionary<int, CPF.Drawing.Image>();
			foreach (KeyValuePair<int, object> current in emotions)
			{
				dictionary.Add(current.Key, (CPF.Drawing.Image)current.Value);
			}
			this.emotionImages = dictionary;
		}
		/// <summary>
		/// Drawing methods that check for a context return without drawing until this is called.
		/// Antialiasing is switched off on the given context itself.
		/// </summary>
		public void SetDrawingContext(object context)
		{
			this.drawingContext = (CPF.Drawing.DrawingContext)context;
			this.drawingContext.AntialiasMode = CPF.Drawing.AntialiasMode.Aliased;
		}
		public void SetComputeGraphics(object graphics)
		{
		}
		/// <summary>
		/// The CPF color is built from the same A, R, G, B bytes, so the cache key and the brush
		/// color match.
		/// </summary>
		private CPF.Drawing.SolidColorBrush GetBrush(Color color)
		{
			CPF.Drawing.SolidColorBrush solidColorBrush = EmotionTextRenderer.brushManager.Get(color);
			if ((object)solidColorBrush == null)
			{
				solidColorBrush = new CPF.Drawing.SolidColorBrush(CPF.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B));
				EmotionTextRenderer.brushManager.Add(color, solidColorBrush);
			}
			return solidColorBrush;
		}
		private CPF.Drawing.SolidColorBrush GetSelectionBrush(Color color)
		{
			CPF.Drawing.SolidColorBrush solidColorBrush = EmotionTextRenderer.selectionBrushManager.Get(color);
			if ((object)solidColorBrush == null)
			{
				// Alpha is fixed at 66 of 255 whatever the given color's alpha, so selection fills
				// stay translucent over the text.
				solidColorBrush = new CPF.Drawing.SolidColorBrush(CPF.Drawing.Color.FromArgb((byte)66, color.R, color.G, color.B));
				EmotionTextRenderer.selectionBrushManager.Add(color, solidColorBrush);
			}
			return solidColorBrush;
		}
		private CPF.Drawing.Font GetFont(int fontSize, string fontName = null)
		{
			if (fontName == null)
			{
				fontName = RenderSettings.TextFontName;
			}
			CPF.Drawing.Font font = this.fontManager.Get(fontSize);
			// A cached font is reused only if it has the asked family and a nonzero size; e.g.
			// size 12 cached as family A, then asked for B, builds a B font and overwrites the
			// entry, so alternating families at one size rebuild each time.
			if ((object)font == null || font.FontSize == 0f || font.FontFamily != fontName)
			{
				font = new CPF.Drawing.Font(fontName, (float)fontSize, CPF.Drawing.FontStyles.Regular);
				this.fontManager.Add(fontSize, font);
			}
			return font;
		}
		public void DrawString(Color color, Point location, string text, int fontSize, int maxWidth = 0, string fontName = null)
		{
			if ((object)this.drawingContext == null)
			{
				return;
			}
			// Zero or negative width is treated as no wrap limit in practice by substituting
			// 10000.
			if (maxWidth <= 0)
			{
				maxWidth = 10000;
			}
			CPF.Drawing.SolidColorBrush solidColorBrush = this.GetBrush(color);
			if (fontName == null)
			{
				fontName = RenderSettings.TextFontName;
			}
			this.drawingContext.DrawString(new CPF.Drawing.Point((float)location.X, (float)location.Y), solidColorBrush, text, this.GetFont(fontSize, fontName), CPF.Drawing.TextAlignment.Left, (float)maxWidth, default(CPF.Drawing.TextDecoration), 3.40282347E+38f, CPF.Drawing.TextTrimming.None, default(CPF.Drawing.Stroke), null);
		}
		public void DrawImage(object image, Rectangle bounds)
		{
			CPF.Drawing.Rect rect = new CPF.Drawing.Rect((float)bounds.X, (float)bounds.Y, (float)bounds.Width, (float)bounds.Height);
			this.DrawImageInRect(image, rect);
		}
		public void DrawImageInRect(object image, CPF.Drawing.Rect bounds)
		{
			// Objects that are not CPF images are ignored, as is any call made before a context is
			// set.
			CPF.Drawing.Image drawingImage = image as CPF.Drawing.Image;
			if (this.drawingContext == null || drawingImage == null)
			{
				return;
			}
			// The whole image is the source rectangle, so it is scaled to fill bounds.
			this.drawingContext.DrawImage(drawingImage, bounds, new CPF.Drawing.Rect(0f, 0f, drawingImage.Width, drawingImage.Height), 1f);
		}
		public void FillEllipse(Color color, Point center, int radiusX, int radiusY)
		{
			if (this.drawingContext == null)
			{
				return;
			}
			CPF.Drawing.SolidColorBrush brush = this.GetBrush(color);
			this.drawingContext.FillEllipse(brush, new CPF.Drawing.Point((float)center.X, (float)center.Y), (float)radiusX, (float)radiusY);
		}
		public void FillRectangle(Color color, Rectangle bounds)
		{
			if (this.drawingContext == null)
			{
				return;
			}
			CPF.Drawing.SolidColorBrush brush = this.GetBrush(color);
			this.drawingContext.FillRectangle(brush, new CPF.Drawing.Rect((float)bounds.X, (float)bounds.Y, (float)bounds.Width, (float)bounds.Height));
		}
		public void FillTriangle(Color color, Point point1, Point point2, Point point3)
		{
			if (this.drawingContext == null)
			{
				return;
			}
			// EndFigure(true) closes the path, adding the third side from point3 back to point1.
			CPF.Drawing.PathGeometry pathGeometry = new CPF.Drawing.PathGeometry();
			pathGeometry.BeginFigure((float)point1.X, (float)point1.Y);
			pathGeometry.LineTo((float)point2.X, (float)point2.Y);
			pathGeometry.LineTo((float)point3.X, (float)point3.Y);
			pathGeometry.EndFigure(true);
			this.drawingContext.FillPath(this.GetBrush(color), pathGeometry);
		}
		public void DrawArc(Color color, int radius, Point startPoint, Point endPoint, bool isLargeArc)
		{
			if (this.drawingContext == null)
			{
				return;
			}
			CPF.Drawing.PathGeometry pathGeometry = new CPF.Drawing.PathGeometry();
			pathGeometry.BeginFigure((float)startPoint.X, (float)startPoint.Y);
			// The figure is never closed, so only the arc itself is stroked, at width 2, with no
			// chord.
			pathGeometry.ArcTo(new CPF.Drawing.Point((float)endPoint.X, (float)endPoint.Y), new CPF.Drawing.Size((float)radius, (float)radius), 0f, isLargeArc, false);
			CPF.Drawing.DrawingContext drawingContext = this.drawingContext;
			CPF.Drawing.SolidColorBrush brush = this.GetBrush(color);
			CPF.Drawing.Stroke stroke = new CPF.Drawing.Stroke(2f);
			drawingContext.DrawPath(brush, stroke, pathGeometry);
		}
		public void FillArc(Color color, int radius, Point center, Point startPoint, Point endPoint, bool isLargeArc)
		{
			if (this.drawingContext == null)
			{
				return;
			}
			// Builds a pie slice: a line from center to startPoint, the arc to endPoint, then
			// closed back to center.
			CPF.Drawing.PathGeometry pathGeometry = new CPF.Drawing.PathGeometry();
			pathGeometry.BeginFigure((float)center.X, (float)center.Y);
			pathGeometry.LineTo((float)startPoint.X, (float)startPoint.Y);
			pathGeometry.ArcTo(new CPF.Drawing.Point((float)endPoint.X, (float)endPoint.Y), new CPF.Drawing.Size((float)radius, (float)radius), 0f, isLargeArc, false);
			pathGeometry.EndFigure(true);
			this.drawingContext.FillPath(this.GetBrush(color), pathGeometry);
		}
		public Size ComputeStringRenderSize(string text, int fontSize)
		{
			// Empty text or no context gives zero size; measured floats are truncated to whole
			// pixels.
			if (this.drawingContext != null && !string.IsNullOrEmpty(text))
			{
				CPF.Drawing.Size size = this.drawingContext.DrawingFactory.MeasureString(text, this.GetFont(fontSize, null));
				return new Size((int)size.Width, (int)size.Height);
			}
			return new Size(0, 0);
		}
		public Size ComputeStringRenderSize(string text, int fontSize, int maxWidth)
		{
			if (this.drawingContext != null && !string.IsNullOrEmpty(text))
			{
				CPF.Drawing.Font font = this.GetFont(fontSize, null);
				CPF.Drawing.Size size = this.drawingContext.DrawingFactory.MeasureString(text, font, (float)maxWidth);
				return new Size((int)size.Width, (int)size.Height);
			}
			return new Size(0, 0);
		}
		/// <summary>
		/// Measures the render text, so placeholders and inserted line breaks count; size.Width is
		/// passed on but GetLayout replaces it with fontSize + 3, and originalText is not read.
		/// </summary>
		public Size ComputeTextEmotionRenderSize(string originalText, int fontSize, Size size, int maxWidth, string text, Dictionary<uint, uint> emotions)
		{
			EmotionTextLayout layout = this.GetLayout(fontSize, (double)((float)size.Width), text, emotions, maxWidth);
			return this.ComputeStringRenderSize(layout.GetRenderText(), fontSize, maxWidth);
		}
		public void RenderTextEmotion(Color backgroundColor, Color textColor, Point location, string originalText, int fontSize, Size size, int maxWidth, string text, Dictionary<uint, uint> emotions)
		{
			CPF.Drawing.Point origin = new CPF.Drawing.Point((float)location.X, (float)location.Y);
			// Emotions are squares three pixels larger than the font size, the same width
			// GetLayout uses when testing for line breaks.
			CPF.Drawing.Size emotionSize = new CPF.Drawing.Size((float)(fontSize + 3), (float)(fontSize + 3));
			// Without emotions the source text is drawn as it is and no layout is built or cached.
			if (emotions == null || emotions.Count == 0)
			{
				this.DrawString(textColor, location, text, fontSize, maxWidth, null);
				return;
			}
			CPF.Drawing.SolidColorBrush textBrush = this.GetBrush(textColor);
			CPF.Drawing.SolidColorBrush backgroundBrush = this.GetBrush(backgroundColor);
			EmotionTextLayout layout = this.GetLayout(fontSize, (double)((float)emotionSize.Width), text, emotions, maxWidth);
			string renderText = layout.GetRenderText();
			// Placeholders are drawn as ordinary text first; DrawEmotion then paints over each
			// one.
			this.DrawString(textColor, location, renderText, fontSize, maxWidth, null);
			Dictionary<uint, uint> renderEmotions = layout.GetRenderEmotions();
			// Sorted so spans are processed in text order.
			List<uint> positions = new List<uint>(renderEmotions.Keys);
			positions.Sort(delegate(uint x, uint y)
			{
				return x.CompareTo(y);
			});
			CPF.Drawing.Point emotionLocation = origin;
			// start is never advanced, so textBefore is always the whole prefix up to the current
			// mark; measuring that prefix with maxWidth yields the mark's position after wrapping.
			uint start = 0u;
			for (int j = 0; j < positions.Count; j++)
			{
				// The text before an emotion ends before its mark, two chars ahead of the key.
				uint length = positions[j] - 2u - start;
				string textBefore = renderText.Substring((int)start, (int)length);
				emotionLocation = this.GetEmotionLocation(origin, textBefore, fontSize, (double)maxWidth);
				float offsetX = this.GetEmotionOffsetX((float)emotionSize.Width, fontSize);
				CPF.Drawing.Point drawLocation = new CPF.Drawing.Point(emotionLocation.X + offsetX, emotionLocation.Y);
				this.DrawEmotion(origin, this.emotionImages[(int)renderEmotions[positions[j]]], drawLocation, emotionSize, fontSize, textBefore, backgroundBrush);
			}
		}
		/// <summary>
		/// Centers the image over its span: taking rect.X of a mark-dots-mark measurement as the
		/// extent, the offset is (extent - width) / 2, e.g. 40 and 15 give 12.5.
		/// </summary>
		private float GetEmotionOffsetX(float emotionWidth, int fontSize)
		{
			CPF.Drawing.Rect rect = TextMeasurer.MeasureTextBounds(this.emotionMark + "..." + this.emotionMark, this.GetFont(fontSize, null), 188f);
			return rect.X / 2f - emotionWidth / 2f;
		}
		private void DrawEmotion(CPF.Drawing.Point origin, CPF.Drawing.Image image, CPF.Drawing.Point location, CPF.Drawing.Size size, int fontSize, string textBefore, CPF.Drawing.Brush backgroundBrush)
		{
			// When the text before ends in a newline, GetLayout put the span at the start of a new
			// line, so the location moves back to the origin's X and one line height down, e.g. Y
			// 40 to 58 with line height 18.
			bool endsWithNewLine = false;
			if (textBefore.EndsWith("\n"))
			{
				endsWithNewLine = true;
			}
			CPF.Drawing.Font font = this.GetFont(fontSize, null);
			int lineHeight = (int)font.DefaultLineHeight;
			if (endsWithNewLine)
			{
				location = new CPF.Drawing.Point(origin.X, location.Y + (float)lineHeight);
			}
			CPF.Drawing.Rect rect = TextMeasurer.MeasureTextBounds(this.emotionMark + "..." + this.emotionMark, this.GetFont(fontSize, null), 199f);
			// The height follows RenderSettings.TextFontSize plus 3, not the fontSize argument.
			CPF.Drawing.Size backgroundSize = new CPF.Drawing.Size((float)rect.X, RenderSettings.TextFontSize + 3);
			// Filled before the image, at the same location, so it covers the placeholder text
			// drawn there.
			this.drawingContext.FillRectangle(backgroundBrush, new CPF.Drawing.Rect(location, backgroundSize));
			this.DrawImageInRect(image, new CPF.Drawing.Rect(location, size));
		}
		private CPF.Drawing.Point GetEmotionLocation(CPF.Drawing.Point origin, string textBefore, int fontSize, double maxWidth)
		{
			if (!string.IsNullOrEmpty(textBefore))
			{
				return this.GetTextEndCorner(origin, textBefore, this.GetFont(fontSize, null), (float)maxWidth);
			}
			// With nothing before the mark it sits at the origin, one pixel lower.
			float x = origin.X;
			float y = origin.Y + 1f;
			return new CPF.Drawing.Point(x, y);
		}
		/// <summary>
		/// Takes the top-right corner of the measured bounds, shifted by origin, as the point where
		/// the text ends.
		/// </summary>
		public CPF.Drawing.Point GetTextEndCorner(CPF.Drawing.Point origin, string text, CPF.Drawing.Font font, float maxWidth)
		{
			CPF.Drawing.Rect rect = TextMeasurer.MeasureTextBounds(text, font, maxWidth);
			CPF.Drawing.Point point = rect.TopRight;
			point.Offset(origin.X, origin.Y);
			return point;
		}
		public string RenderTextEmotionSelected(Color textColor, Point location, string originalText, int fontSize, Size size, int maxWidth, string text, Dictionary<uint, uint> emotions, Point selectionStart, Point selectionEnd, Color selectionColor)
		{
			CPF.Drawing.Font font = this.GetFont(fontSize, null);
			int lineHeight = (int)font.DefaultLineHeight;
			CPF.Drawing.Point origin = new CPF.Drawing.Point((float)location.X, (float)location.Y);
			CPF.Drawing.Point startPoint = new CPF.Drawing.Point((float)selectionStart.X, (float)selectionStart.Y);
			CPF.Drawing.Point endPoint = new CPF.Drawing.Point((float)selectionEnd.X, (float)selectionEnd.Y);
			EmotionTextLayout layout = this.GetLayout(fontSize, (double)((float)size.Width), text, emotions, maxWidth);
			string renderText = layout.GetRenderText();
			// A zero-length selection paints nothing and returns the empty string.
			if (startPoint.Equals(endPoint))
			{
				return "";
			}
			int start = 0;
			int end = renderText.Length;
			int startIndex = -1;
			// forward is true when the start point is not after the end point, i.e. the selection
			// runs toward later text.
			bool forward = !this.IsAfter(startPoint, endPoint, lineHeight);
			CPF.Drawing.Point textEnd = this.GetTextEndCorner(origin, renderText, font, maxWidth);
			// A start point at or past the text end clamps to the text length, one before the
			// origin clamps to 0, and only otherwise is the index searched for.
			if (!this.IsAfter(textEnd, startPoint, lineHeight))
			{
				startIndex = renderText.Length;
			}
			if (this.IsAfter(origin, startPoint, lineHeight))
			{
				startIndex = 0;
			}
			if (startIndex == -1)
			{
				startIndex = this.FindCharIndex(renderText, origin, startPoint, forward, ref start, ref end, font, maxWidth);
			}
			// FindCharIndex never writes through its ref parameters, so both searches range over
			// the whole render text, 0 to its length.
			int endIndex = this.FindCharIndex(renderText, origin, endPoint, forward, ref start, ref end, font, maxWidth);
			// Indexes are put in ascending order, so a selection dragged backward yields the same
			// range.
			if (startIndex < endIndex)
			{
				start = startIndex;
				end = endIndex;
			}
			else
			{
				start = endIndex;
				end = startIndex;
			}
			Dictionary<uint, uint> renderEmotions = layout.GetRenderEmotions();
			Dictionary<uint, uint>.KeyCollection keys = renderEmotions.Keys;
			bool startAdjusted = false;
			bool endAdjusted = false;
			foreach (uint current in keys)
			{
				// A selection edge falling strictly inside an emotion's span (the mark at key - 2, the
				// dots up to key + 1) is widened so the whole emotion is selected: the start moves
				// back to the mark, the end moves to key + 2.
				if ((long)current - 2 < (long)start && (long)start < (long)(current + 2u) && !startAdjusted)
				{
					start = (int)current - 2;
					startAdjusted = true;
				}
				if ((long)current - 2 < (long)end && (long)end < (long)(current + 2u) && !endAdjusted)
				{
					end = (int)(current + 2u);
					endAdjusted = true;
				}
			}
			CPF.Drawing.SolidColorBrush selectionBrush = this.GetSelectionBrush(selectionColor);
			// Each character rectangle in [start, end) is filled with the translucent selection
			// brush.
			ObjectManager<float, CPF.Drawing.Rect> objectManager = TextMeasurer.ComputeCharacterBounds(renderText, origin, font, maxWidth, start, end);
			List<CPF.Drawing.Rect> all = objectManager.GetAll();
			foreach (CPF.Drawing.Rect current2 in all)
			{
				this.drawingContext.FillRectangle(selectionBrush, current2);
			}
			StringBuilder stringBuilder = new StringBuilder();
			for (int j = 0; j < renderText.Length; j++)
			{
				// Characters are appended from index 0, not from start, so the look-back below can
				// see earlier ones; the unselected prefix is cut off afterwards.
				if (j >= end)
				{
					break;
				}
				stringBuilder.Append(renderText[j].ToString());
				if (j >= start && j < end)
				{
					// A dot following an emotion key ends the mark-and-dots span; when found, the
					// whole span is replaced by its text code.
					if (renderText[j] == '.' && j - 3 >= start)
					{
						// Here j is the third dot and j - 1 the key, so the last four appended
						// characters are the mark and its dots. The check j - 3 >= start keeps
						// them inside the selection, so the later prefix removal is unaffected.
						if (renderText[j - 1] == '.' && renderEmotions.ContainsKey((uint)(j - 1)))
						{
							uint emotionId = renderEmotions[(uint)(j - 1)];
							// Id 7 gives "![]({$007})"; ids with more than three digits are not
							// padded.
							string emotionCode = "![]({$" + emotionId.ToString().PadLeft(3, '0') + "})";
							stringBuilder.Remove(stringBuilder.Length - 4, 4);
							stringBuilder.Append(emotionCode);
						}
					}
				}
			}
			// Removing start characters drops the unselected prefix; every newline, including
			// those GetLayout inserted before marks, is then stripped.
			string selectedText = stringBuilder.ToString().Remove(0, start);
			return selectedText.Replace("\n", "");
		}
		/// <summary>
		/// Either map being null returns false, even when both are null, so a layout cached for
		/// null emotions never passes GetLayout's full match test.
		/// </summary>
		public static bool AreEmotionMapsEqual(Dictionary<uint, uint> first, Dictionary<uint, uint> second)
		{
			if (first == null || second == null)
			{
				return false;
			}
			if ((object)first == (object)second)
			{
				return true;
			}
			if (first.Count != second.Count)
			{
				return false;
			}
			foreach (KeyValuePair<uint, uint> current in first)
			{
				if (!second.ContainsKey(current.Key))
				{
					return false;
				}
				if (!second[current.Key].Equals(current.Value))
				{
					return false;
				}
			}
			return true;
		}
		/// <summary>
		/// For example text "ab#cd" with emotions {2: 7} drops the '#', giving render text
		/// "ab●...cd" and render emotions {4: 7}, 4 being the second dot.
		/// </summary>
		private EmotionTextLayout GetLayout(int fontSize, double emotionWidth, string text, Dictionary<uint, uint> emotions, int maxWidth)
		{
			// The emotionWidth argument is overwritten, so every caller gets fontSize + 3.
			emotionWidth = (double)(fontSize + 3);
			EmotionTextLayout layout = this.layoutManager.Get(text);
			if ((object)layout != null)
			{
				// A cached layout is returned for an empty non-null map whatever width or font it
				// was built with; otherwise width, font name, size and emotion map must all match.
				if (emotions != null && emotions.Count == 0)
				{
					return layout;
				}
				if (maxWidth == layout.GetMaxWidth() && layout.GetFontName() == RenderSettings.TextFontName && layout.GetFontSize() == fontSize && EmotionTextRenderer.AreEmotionMapsEqual(emotions, layout.GetSourceEmotions()))
				{
					return layout;
				}
			}
			StringBuilder stringBuilder = new StringBuilder(text);
			Dictionary<uint, uint> sourceEmotions = new Dictionary<uint, uint>();
			Dictionary<uint, uint> renderEmotions = new Dictionary<uint, uint>();
			if (emotions != null)
			{
				List<uint> positions = new List<uint>();
				foreach (uint current in emotions.Keys)
				{
					sourceEmotions.Add(current, emotions[current]);
					positions.Add(current);
				}
				if (sourceEmotions.Count > 0)
				{
					// The render text is rebuilt from segments, each keyed character skipped and
					// replaced by a placeholder.
					stringBuilder.Length = 0;
					positions.Sort(delegate(uint x, uint y)
					{
						return x.CompareTo(y);
					});
					for (int i = 0; i < sourceEmotions.Keys.Count; i++)
					{
						// Each segment starts one past the previous key, which drops that keyed
						// character; adjacent keys such as 2 and 3 give an empty segment.
						uint segmentStart = (i == 0) ? 0u : (positions[i - 1] + 1u);
						uint segmentLength = positions[i] - segmentStart;
						string segment = text.Substring((int)segmentStart, (int)segmentLength);
						stringBuilder.Append(segment);
						// Tested before the mark is appended, so a placeholder that would wrap
						// gets a newline in front of it instead.
						bool needsLineBreak = this.NeedsLineBreak(RenderSettings.TextFontName, fontSize, stringBuilder.ToString(), maxWidth, emotionWidth);
						if (needsLineBreak)
						{
							stringBuilder.Append("\n");
						}
						stringBuilder.Append(this.emotionMark + "...");
						uint emotionId = sourceEmotions[positions[i]];
						// The stored render position is the builder length counted back 2, i.e.
						// the second dot, two past the mark; e.g. builder length 12 after
						// appending gives key 10.
						int renderPosition = stringBuilder.ToString().Length - 2;
						renderEmotions.Add((uint)renderPosition, emotionId);
						// After the last key the rest of the text is appended; a key on the final
						// character leaves an empty tail and nothing is added.
						if (i == positions.Count - 1)
						{
							uint lastPosition = positions[positions.Count - 1];
							if ((ulong)lastPosition < (ulong)((long)text.Length))
							{
								string tail = text.Substring((int)lastPosition + 1, (int)((long)text.Length - (long)((ulong)lastPosition) - 1L));
								if ((ulong)lastPosition < (ulong)((long)text.Length - 1L))
								{
									stringBuilder.Append(tail);
								}
							}
						}
					}
				}
			}
			// With null or empty emotions the render text equals the source text and no spans are
			// recorded.
			string renderText = stringBuilder.ToString();
			layout = new EmotionTextLayout(text, emotions, renderText, renderEmotions, maxWidth, RenderSettings.TextFontName, fontSize);
			// Stored under the source text for the next call with the same text.
			this.layoutManager.Add(text, layout);
			return layout;
		}
		/// <summary>
		/// Binary search for the character index under point: it halves [start, end), measures the
		/// text up to the middle and compares that prefix's horizontal center and top with point
		/// through IsAfter. For example range 0..10 measures prefix length 5 and recurses into 0..5
		/// or 5..10.
		/// </summary>
		private int FindCharIndex(string text, CPF.Drawing.Point origin, CPF.Drawing.Point point, bool forward, ref int start, ref int end, CPF.Drawing.Font font, int maxWidth)
		{
			int lineHeight = (int)font.DefaultLineHeight;
			CPF.Drawing.Rect textBounds = TextMeasurer.MeasureTextBounds(text, font, maxWidth);
			CPF.Drawing.Point textOrigin = new CPF.Drawing.Point(textBounds.X, textBounds.Y);
			textOrigin.Offset(origin.X, origin.Y);
			textBounds.X = textOrigin.X;
			textBounds.Y = textOrigin.Y;
			// A point inside the whole text's bounds, below its first line band, or right of and
			// not above its corner returns end at once.
			if (textBounds.Contains(point) || textBounds.Y + (float)lineHeight < point.Y || (textBounds.X < point.X && textBounds.Y <= point.Y))
			{
				return end;
			}
			// When one character remains, a forward search returns end - 1 and a backward one
			// start.
			if (end - start == 1 || start - end == 1)
			{
				if (forward)
				{
					return end - 1;
				}
				return start;
			}
			int middle = start + (end - start) / 2;
			CPF.Drawing.Rect partBounds = TextMeasurer.MeasureTextBounds(text.Substring(0, middle), font, maxWidth);
			CPF.Drawing.Point partOrigin = new CPF.Drawing.Point(partBounds.X, partBounds.Y);
			partOrigin.Offset(origin.X, origin.Y);
			partBounds.X = partOrigin.X;
			partBounds.Y = partOrigin.Y;
			// Horizontal midpoint of the measured prefix, paired with its top, is the probe
			// compared against point.
			float centerX = (partBounds.Right - partBounds.Left) / 2f + partBounds.Left;
			CPF.Drawing.Point partCenter = new CPF.Drawing.Point(centerX, partBounds.Y);
			if (this.IsAfter(partCenter, point, lineHeight))
			{
				return this.FindCharIndex(text, origin, point, false, ref start, ref middle, font, maxWidth);
			}
			return this.FindCharIndex(text, origin, point, true, ref middle, ref end, font, maxWidth);
		}
		/// <summary>
		/// A greater Y is after; a point whose line band ends above reference is before; inside the
		/// same band X decides. E.g. line height 16, point (50,100) against (80,110): not lower,
		/// 116 is not above 110, and 50 &lt; 80, so not after.
		/// </summary>
		private bool IsAfter(CPF.Drawing.Point point, CPF.Drawing.Point reference, int lineHeight)
		{
			if (point.Y > reference.Y)
			{
				return true;
			}
			if (point.Y + (float)lineHeight < reference.Y)
			{
				return false;
			}
			return point.X > reference.X;
		}
		/// <summary>
		/// Compares the Y of the bounds measured for the text alone and with a mark-dots-mark
		/// string appended; any change makes GetLayout insert a newline. The fontName and
		/// emotionWidth arguments are not read.
		/// </summary>
		private bool NeedsLineBreak(string fontName, int fontSize, string text, int maxWidth, double emotionWidth)
		{
			CPF.Drawing.Rect rect = TextMeasurer.MeasureTextBounds(text, this.GetFont(fontSize, null), maxWidth);
			CPF.Drawing.Rect rect2 = TextMeasurer.MeasureTextBounds(text + this.emotionMark + "..." + this.emotionMark, this.GetFont(fontSize, null), maxWidth);
			return rect.Y - rect2.Y != 0f;
		}
	}
}
