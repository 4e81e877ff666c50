using App.Chat.Text;
namespace App.Chat.Variants
{
	/// <summary>
	/// The time line: a plain notice line showing the time as ChatRenderHelper.GetTimeString gives
	/// it, with all layout and drawing inherited unchanged.
	/// </summary>
	internal class PlainTextChatItemVariant : PlainTextChatItem
	{
		public PlainTextChatItemVariant(SelneVex.Extensions.ChatRendering.IRender renderCallback, int surfaceWidth, System.DateTime time)
			: base(renderCallback, surfaceWidth, SelneVex.Extensions.ChatRendering.ChatRenderHelper.GetTimeString(time), null)
		{
		}
	}
}
