using SelneVex;

namespace ESPlus.Application.CustomizeInfo.Server
{
    /// <summary>
    /// The server's side of the customize information: sends information and blobs to online
    /// users and asks their clients. Without a client type the information goes to every device of
    /// the user.
    /// </summary>
    public interface ICustomizeController
    {
        void Send(string userID, int informationType, byte[] info, ClientType? clientType = null);

        /// <summary>
        /// Returns false when the information could not be sent.
        /// </summary>
        bool Send(string userID, int informationType, byte[] info, bool post, ActionTypeOnChannelIsBusy action, ClientType? clientType = null);

        /// <summary>
        /// Sends the blob in fragments of fragmentSize bytes.
        /// </summary>
        void SendBlob(string userID, int informationType, byte[] blob, int fragmentSize, ClientType? clientType = null);

        /// <summary>
        /// Asks one device of the user and waits for its answer.
        /// </summary>
        byte[] QueryLocalClient(string userID, int informationType, byte[] info, ClientType clientType);
    }
}
