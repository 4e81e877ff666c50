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
    }
}
