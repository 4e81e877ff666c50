/*
 * Kinds of content a chat item can carry.
 */
namespace SelneVex.Extensions.ChatRendering
{
    public enum ChatMessageType
    {
        None,
        TextEmotion,
        Image,
        File,
        Card,
        Snap,
    }
}
