/*
 * Draws a placeholder bubble that always shows the word "Snap". Its size comes from measuring that
 * word at the base font plus padding. Render draws the tail, the background and the word in the
 * warning colour.
 */
using SelneVex.Extensions.ChatRendering;
using System.Drawing;
namespace App.Chat.Snap
{
	internal class SnapChatItem : BaseChatItem
	{
		private int padding;
		private string text;
		public SnapChatItem(IRender renderCallback, IRenderDataProvider renderDataProvider, int surfaceWidth, string messageID, string speakerID, bool isMe, bool showSpeakerName)
			: base(renderCallback, renderDataProvider, surfaceWidth, messageID, speakerID, isMe, showSpeakerName)
		{
			padding = 8;
			text = "Snap";
		}
		public override ChatMessageType ChatMessageType
		{
			get
			{
				return ChatMessageType.Snap;
			}
		}
		protected override Size ReComputeMainBodyOnRenderSurfaceSizeChanged()
		{
			Size result = base.basicRender.ComputeStringRenderSize(text, RenderSettings.BaseFontSize);
			// Body is the measured text plus padding on every side, with two extra pixels of
			// height; with padding 8 a 40x14 string gives 56x32.
			return new Size(result.Width + 2 * padding, result.Height + 2 * padding + 2);
		}
		public override void Render(ISysRender sysRender, int top)
		{
			base.Render(sysRender, top);
			Color color = RenderSettings.PickBackColor(base.IsMe);
			// Triangle points are item-relative, and top shifts them onto the canvas like the body
			// rectangle below.
			sysRender.FillTriangle(color, new Point(base.Triangle[0].X, base.Triangle[0].Y + top), new Point(base.Triangle[1].X, base.Triangle[1].Y + top), new Point(base.Triangle[2].X, base.Triangle[2].Y + top));
			Rectangle rect = new Rectangle(base.MainBody.X, base.MainBody.Y + top, base.MainBody.Width, base.MainBody.Height);
			FillRectangle(sysRender, color, rect, RenderSettings.EmotionPadding);
			// Text starts padding pixels inside the body's top-left corner.
			Point point = new Point(base.MainBody.X + padding, base.MainBody.Y + padding + top);
			// The emotion map is null because the fixed text is drawn without parsing.
			sysRender.RenderTextEmotion(color, RenderSettings.WarningColor, point, RenderSettings.TextFontName, RenderSettings.TextFontSize, RenderSettings.TextEmotionSize, base.MainBodyMaxWidth, text, null);
		}
	}
}
