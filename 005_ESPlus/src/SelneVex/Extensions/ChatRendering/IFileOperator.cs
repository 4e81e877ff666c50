/*
 * Opens a transferred file or its folder, both looked up by transfer ID.
 */
namespace SelneVex.Extensions.ChatRendering
{
    public interface IFileOperator
    {
        void OpenFile(string fileTransID);

        void OpenFolder(string fileTransID);
    }
}
