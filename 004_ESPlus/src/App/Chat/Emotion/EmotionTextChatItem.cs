/*
 * Draws a chat bubble whose text can hold emotion markers, and lets the user select text in it.
 * The constructor parses the raw text once into parsedText plus a map of emotion positions, and
 * both feed the size measurement and the drawing. Render draws the tail, the background, the text
 * and then a selection overlay, and it recomputes selectedText from the stored endpoints. The
 * mouse handlers only move those endpoints and flags and ask for a redraw. A right-button drag
 * picks a range, while a left-button release with nothing selected selects the whole raw text.
 */
using Chat.Referenced;
using SelneVex.Extensions.ChatRendering;
using System.Collections.Generic;
using System.Drawing;
namespace App.Chat.Emotion
{
	internal class EmotionTextChatItem : BaseChatItem
	{
		private string rawText;
		private string parsedText;
		private Dictionary<uint, uint> emotionsRawIndexDict;
		private int padding;
		private Color? highlightColor;
		private string selectedText;
		private bool isSelecting;
		private bool mouseDown;
		private bool rightButtonDown;
		private Point selectionStart;
		private Point selectionEnd;
		private int canvasTopAtMouseDown;
		public Color? HighlightColor
		{
			get
			{
				return highlightColor;
			}
			set
			{
				highlightColor = value;
			}
		}
		public string SelectedText
		{
			get
			{
				return selectedText;
			}
		}
		public ReferencedChatItem Anchor { get; set; }
		public override ChatMessageType ChatMessageType
		{
			get
			{
				return ChatMessageType.TextEmotion;
			}
		}
		public override int NextItemSpaceLength
		{
			get
			{
				// Spacing below this item halves when an Anchor is set; with MinFontSize 12 it is
				// 6 instead of 12.
				return (Anchor != null) ? (RenderSettings.MinFontSize / 2) : RenderSettings.MinFontSize;
			}
		}
		public EmotionTextChatItem(IRender renderCallback, IRenderDataProvider renderDataProvider, int vChatItemIndex, string userName, string userIP, bool isMe, bool isSendSucceed, string rVText, Color? textColor)
			: base(renderCallback, renderDataProvider, vChatItemIndex, userName, userIP, isMe, isSendSucceed)
		{
			this.emotionsRawIndexDict = null;
			padding = 8;
			highlightColor = null;
			selectedText = "";
			isSelecting = false;
			mouseDown = false;
			rightButtonDown = false;
			canvasTopAtMouseDown = 0;
			rawText = rVText;
			highlightColor = textColor;
			// The parser fills a local out variable, and the result is then copied into the field.
			Dictionary<uint, uint> emotionsRawIndexDict = null;
			parsedText = ChatRenderFactory.ParseEmotionRichText(rVText, out emotionsRawIndexDict);
			this.emotionsRawIndexDict = emotionsRawIndexDict;
		}
		protected override Size ReComputeMainBodyOnRenderSurfaceSizeChanged()
		{
			Size result = base.basicRender.ComputeTextEmotionRenderSize(RenderSettings.TextFontName, RenderSettings.TextFontSize, RenderSettings.TextEmotionSize, base.MainBodyMaxWidth, parsedText, emotionsRawIndexDict);
			// Padding is added on every side, so with padding 8 a 100x20 text measures 116x36.
			return new Size(result.Width + 2 * padding, result.Height + 2 * padding);
		}
		public override void Render(ISysRender sysRender, int top)
		{
			base.Render(sysRender, top);
			Color backColor = RenderSettings.PickBackColor(base.IsMe);
			// Triangle points are stored relative to the item, and adding top moves them to their
			// canvas position.
			sysRender.FillTriangle(backColor, new Point(base.Triangle[0].X, base.Triangle[0].Y + top), new Point(base.Triangle[1].X, base.Triangle[1].Y + top), new Point(base.Triangle[2].X, base.Triangle[2].Y + top));
			Rectangle rect = new Rectangle(base.MainBody.X, base.MainBody.Y + top, base.MainBody.Width, base.MainBody.Height);
			FillRectangle(sysRender, backColor, rect, RenderSettings.EmotionPadding);
			Point point = new Point(base.MainBody.X + padding, base.MainBody.Y + padding + top);
			Color textShowColor = RenderSettings.PickFontColor(base.IsMe);
			// highlightColor, first set from the constructor's textColor, overrides the default
			// font colour for this side.
			if (highlightColor.HasValue)
			{
				textShowColor = highlightColor.Value;
			}
			sysRender.RenderTextEmotion(backColor, textShowColor, point, RenderSettings.TextFontName, RenderSettings.TextFontSize, RenderSettings.TextEmotionSize, base.MainBodyMaxWidth, parsedText, emotionsRawIndexDict);
			// The overlay is drawn while dragging or while a selection remains, and selectedText
			// is replaced by what this render returns, so SelectedText reflects the latest render.
			if (isSelecting || !string.IsNullOrEmpty(selectedText))
			{
				selectedText = sysRender.RenderTextEmotionSelected(textShowColor, point, RenderSettings.TextFontName, RenderSettings.TextFontSize, RenderSettings.TextEmotionSize, base.MainBodyMaxWidth, parsedText, emotionsRawIndexDict, selectionStart, selectionEnd, RenderSettings.AccentColor);
			}
		}
		public override bool OnMouseDown(bool rightClick, int canvasTop, Point location)
		{
			base.OnMouseDown(rightClick, canvasTop, location);
			// OnMouseUp uses this to place the whole-body selection in canvas coordinates.
			canvasTopAtMouseDown = canvasTop;
			mouseDown = true;
			rightButtonDown = rightClick;
			if (rightClick)
			{
				selectionStart = location;
				selectionEnd = location;
				selectedText = "";
				isSelecting = true;
				SpringNeedRedraw();
			}
			else
			{
				isSelecting = false;
			}
			// Both branches report false to the caller.
			return false;
		}
		public override void OnMouseMove(int canvasTop, Point location)
		{
			base.OnMouseMove(canvasTop, location);
			// Only movement during a right-button drag extends the selection.
			if (mouseDown && rightButtonDown)
			{
				selectionEnd = location;
				SpringNeedRedraw();
			}
		}
		public override void OnMouseUp(bool rightClick)
		{
			base.OnMouseUp(rightClick);
			mouseDown = false;
			if (rightClick)
			{
				// A right release keeps the dragged range and only redraws.
				SpringNeedRedraw();
				return;
			}
			// A left release with no selection selects rawText, spanning from the body's top-left
			// to 4 px inside its bottom-right, offset by the canvas top from the press; the next
			// Render replaces selectedText with the text found between these points.
			if (string.IsNullOrEmpty(selectedText))
			{
				selectedText = rawText;
				selectionStart = new Point(base.MainBody.Location.X, canvasTopAtMouseDown + base.MainBody.Location.Y);
				selectionEnd = new Point(base.MainBody.X + base.MainBody.Width - 4, canvasTopAtMouseDown + base.MainBody.Y + base.MainBody.Height - 4);
			}
		}
		public override void OnMouseLeave()
		{
			base.OnMouseLeave();
			SpringNeedRedraw();
		}
		public override void Reset()
		{
			// Neither the endpoints nor a redraw are touched here, but the next Render draws no
			// overlay.
			selectedText = "";
			isSelecting = false;
		}
	}
}
