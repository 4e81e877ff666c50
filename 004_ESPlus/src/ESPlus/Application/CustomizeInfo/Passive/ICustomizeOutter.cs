using SelneVex;

namespace ESPlus.Application.CustomizeInfo.Passive
{
    /// <summary>
    /// Sends the application's own information types, reached through
    /// IRapidPassiveEngine.CustomizeOutter. A null targetUserID addresses the server's handler.
    /// </summary>
    public interface ICustomizeOutter
    {
        /// <summary>
        /// Returns false when the information was not sent, for example discarded on a busy channel.
        /// </summary>
        bool Send(string targetUserID, int informationType, byte[] info, bool post, ActionTypeOnChannelIsBusy action);
        bool Send(string targetUserID, int informationType, byte[] info, bool post, ActionTypeOnChannelIsBusy action, ChannelMode channelMode);
        /// <summary>
        /// Sends to the server's handler.
        /// </summary>
        void Send(int informationType, byte[] info);
        /// <summary>
        /// Asks the server's handler and waits for its answer.
        /// </summary>
        byte[] Query(int informationType, byte[] info);
    }
}
