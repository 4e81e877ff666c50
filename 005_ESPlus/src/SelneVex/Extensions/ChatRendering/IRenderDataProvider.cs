/*
 * Host-side data for a chat render: names, head images and file-type images as object, save paths,
 * and an emotion map keyed by int.
 */
namespace SelneVex.Extensions.ChatRendering
{
    using System.Collections.Generic;

    public interface IRenderDataProvider
    {
        string GetSpeakerDisplayName(string speakerID);

        string GetUserName(string userID);

        object GetUserHeadImage(string userID);

        object GetImageOfFileType(string fileExtendName);

        object GetImageOfSendFailed();

        string GetFilePathToSave(string fileName);

        Dictionary<int, object> GetEmotions();
    }
}
