using App.Chat.Text;
namespace App.Chat.Variants
{
	/// <summary>
	/// Inherits all layout and drawing of the plain notice line unchanged.
	/// </summary>
	internal class PlainTextChatItemVariant : PlainTextChatItem
	{
	}
}
