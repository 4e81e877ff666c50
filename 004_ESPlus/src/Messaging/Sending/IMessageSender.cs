using Messages;
using SelneVex;

namespace Messaging.Sending
{
    /// <summary>
    /// Sends a message to the user its header names as receiver: to the one device of the given
    /// client type, or to every device of the user when none is given.
    /// </summary>
    internal interface IMessageSender
    {
        bool SendMessage(bool post, Message message, ClientType? clientType, ActionTypeOnChannelIsBusy action);
        bool SendMessage(bool post, Message message, ActionTypeOnChannelIsBusy action);
        bool SendToClient(bool post, Message message, ClientType clientType, ActionTypeOnChannelIsBusy action);
        /// <summary>
        /// Posts to the user a login ID names, to its one device when the ID carries the device's
        /// prefix. A user who is not on this server is handed on with the tag, number and flag.
        /// </summary>
        bool QueueMessage(Message message, string destLoginID, string tag, int number, bool flag);

        /// <summary>
        /// Whether a client reached over this sender is directly reachable on its public address.
        /// </summary>
        void SetIsConnected(bool connected);
    }
}
