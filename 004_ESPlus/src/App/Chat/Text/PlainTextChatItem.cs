/*
 * Draws a centred, unboxed notice line with empty user fields. The text wraps at MainBodyMaxWidth,
 * and OnMainBodyChanged caches the left edge that centres it.
 */
using SelneVex.Extensions.ChatRendering;
using System.Drawing;
namespace App.Chat.Text
{
	internal class PlainTextChatItem : BaseChatItem
	{
		protected string content;
		protected int verticalPadding;
		private int textLeft;
		private int fontSize;
		public PlainTextChatItem(IRender renderCallback, int vChatItemIndex, string text, int? fontSize = null)
			: base(renderCallback, null, vChatItemIndex, "", "", false, false)
		{
			verticalPadding = 6;
			content = text;
			// A null font size falls back to ReplyFontSize.
			this.fontSize = ((!fontSize.HasValue) ? RenderSettings.ReplyFontSize : fontSize.Value);
		}
		protected override Size ReComputeMainBodyOnRenderSurfaceSizeChanged()
		{
			Size result = base.basicRender.ComputeStringRenderSize(content, fontSize, base.MainBodyMaxWidth);
			return new Size(result.Width, result.Height + 2 * verticalPadding);
		}
		protected override void OnMainBodyChanged(bool isYMoved)
		{
			base.OnMainBodyChanged(isYMoved);
			// With MainBody.X 10, max width 400 and width 100, textLeft is 10 + 150 = 160.
			textLeft = base.MainBody.X + (base.MainBodyMaxWidth - base.MainBody.Width) / 2;
		}
		public override void Render(ISysRender sysRender, int top)
		{
			// The y is top plus verticalPadding, drawn with no background.
			sysRender.DrawString(RenderSettings.DisabledColor, new Point(textLeft, top + verticalPadding), content, fontSize, base.MainBodyMaxWidth, null);
		}
	}
}
