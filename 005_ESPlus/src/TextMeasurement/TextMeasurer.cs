/*
 * Measures text with SkiaSharp: the width of one character, the bounds of wrapped multi-line text,
 * and the rectangle of the character at a given index. Each public method builds its own SKPaint
 * from the Font's family and size, so calls share no state. Multi-line text is split on '\n', each
 * line's per-character widths come from MeasureAllChar, and TakeSegment greedily wraps them into
 * segments no wider than the ceiling of the given width.
 */
using System;
using System.Text;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using CPF.Drawing;
using SkiaSharp;
using CPF.Skia;

namespace TextMeasurement
{
	internal class TextMeasurer
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static double MeasureCharWidth(char c, Font f)
		{
			using (SKPaint sKPaint = new SKPaint())
			{
				sKPaint.TextEncoding = SKTextEncoding.Utf8;
				sKPaint.Typeface = SKTypeface.FromFamilyName(f.FontFamily);
				sKPaint.IsAntialias = true;
				sKPaint.TextSize = f.FontSize;
				// The string of one char yields one measured entry, or two pieces for a lone
				// surrogate; only the first width is returned.
				var list = sKPaint.MeasureAllChar(c.ToString());
				return list[0].Item2;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static Rect MeasureTextBounds(string text, Font f, float width)
		{
			using (SKPaint sKPaint = new SKPaint())
			{
				sKPaint.TextEncoding = SKTextEncoding.Utf8;
				sKPaint.IsAntialias = true;
				sKPaint.Typeface = SKTypeface.FromFamilyName(f.FontFamily);
				sKPaint.TextSize = f.FontSize;

				// One character, or a surrogate pair, skips wrapping and is measured directly at
				// one line of font spacing.
				bool isSingleChar = text.Length == 1 || (text.Length == 2 && char.IsSurrogate(text[0]));
				if (isSingleChar)
				{
					float textWidth = sKPaint.MeasureString(text);
					return new Rect(new Size(textWidth, sKPaint.FontSpacing));
				}

				string[] lines = text.Split('\n');
				float maxWidth = 0f;
				// Height starts at 1, so empty text ("" splits into one empty last line) returns a
				// size of 0 by 1.
				float height = 1f;
				for (int lineIndex = 0; lineIndex < lines.Length; lineIndex++)
				{
					string line = lines[lineIndex].Trim('\r');
					bool isLastLine = lineIndex == lines.Length - 1;
					// A trailing empty line, left by text ending in '\n', adds no height; this is
					// the only path to the overall size at the end.
					if (isLastLine && line == "")
					{
						break;
					}

					IList<(string, float)> chars = sKPaint.MeasureAllChar(line);
					int start = 0;
					bool more;
					do
					{
						var segment = TakeSegment(chars, start, (float)Math.Ceiling(width), false);
						if (start + segment.Item1 <= chars.Count)
						{
							start += segment.Item1;
						}
						maxWidth = Math.Max(maxWidth, segment.Item2);
						height += sKPaint.FontSpacing;
						more = start <= chars.Count - 1;
						// Once the last non-empty line finishes wrapping, the result is that
						// line's last character: its left edge is the segment width minus that
						// character's width, and its top is one spacing above the running height.
						if (isLastLine && !more)
						{
							float lastCharWidth = chars[chars.Count - 1].Item2;
							Point location = new Point(segment.Item2 - lastCharWidth, height - sKPaint.FontSpacing);
							return new Rect(location, new Size(lastCharWidth, sKPaint.FontSpacing));
						}
					}
					while (more);
				}
				return new Rect(new Size(maxWidth, height));
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static Rect MeasureTextBoundsFrom(string text, Font f, float width, int index)
		{
			using (SKPaint sKPaint = new SKPaint())
			{
				sKPaint.TextEncoding = SKTextEncoding.Utf8;
				sKPaint.IsAntialias = true;
				sKPaint.Typeface = SKTypeface.FromFamilyName(f.FontFamily);
				sKPaint.TextSize = f.FontSize;

				bool isSingleChar = text.Length == 1 || (text.Length == 2 && char.IsSurrogate(text[0]));
				if (isSingleChar)
				{
					// Remove(index) keeps the characters before index, so this is the width of
					// that prefix.
					float textWidth = sKPaint.MeasureString(text.Remove(index));
					return new Rect(new Size(textWidth, sKPaint.FontSpacing));
				}

				string[] lines = text.Split('\n');
				float maxWidth = 0f;
				float top = 1f;
				for (int lineIndex = 0; lineIndex < lines.Length; lineIndex++)
				{
					string line = lines[lineIndex].Trim('\r');
					if (lineIndex == lines.Length - 1 && line == "")
					{
						break;
					}

					IList<(string, float)> chars = sKPaint.MeasureAllChar(line);
					int start = 0;
					bool more;
					do
					{
						var segment = TakeSegment(chars, start, (float)Math.Ceiling(width), false);
						// index is relative to the current segment, since each pass subtracts the
						// segment's count. For example, with three characters per segment and
						// index 4, the second segment sees index 1, and left becomes the width of
						// its first character.
						if (segment.Item1 > index)
						{
							float left = 0f;
							for (int i = 0; i < index; i++)
							{
								left += chars[start + i].Item2;
							}
							Point location = new Point(left, top);
							return new Rect(location, new Size(chars[start + index].Item2, sKPaint.FontSpacing));
						}
						if (start + segment.Item1 <= chars.Count)
						{
							start += segment.Item1;
						}
						maxWidth = Math.Max(maxWidth, segment.Item2);
						top += sKPaint.FontSpacing;
						more = start <= chars.Count - 1;
						// Line breaks are not in chars, so they do not count toward index.
						index -= segment.Item1;
					}
					while (more);
				}
				return new Rect(new Size(maxWidth, top));
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static (int, float, string) TakeSegment(IList<(string, float)> chars, int start, float maxWidth, bool buildText = true)
		{
			float segmentWidth = 0f;
			int count = 0;
			for (int i = start; i < chars.Count; i++)
			{
				count++;
				segmentWidth += chars[i].Item2;
				// With widths 6, 6, 6 and maxWidth 10, the second character pushes the sum to 12,
				// so it is dropped, giving (1, 6). A first character that is wider than maxWidth
				// is still kept, so every call over remaining characters returns at least one.
				if (segmentWidth > maxWidth)
				{
					if (i != start)
					{
						segmentWidth -= chars[i].Item2;
						count--;
					}
					break;
				}
			}

			string segmentText = string.Empty;
			if (count > 0 && buildText)
			{
				StringBuilder builder = new StringBuilder();
				for (int i = start; i < start + count; i++)
				{
					builder.Append(chars[i].Item1);
				}
				segmentText = builder.ToString();
			}
			return (count, segmentWidth, segmentText);
		}
	}
}
