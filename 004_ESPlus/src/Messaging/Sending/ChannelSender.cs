using Messages;
using SelneVex;

namespace Messaging.Sending
{
    /// <summary>
    /// The sender a cluster node hands messages to that arrive for its own users.
    /// </summary>
    internal interface ChannelSender
    {
    }

    /// <summary>
    /// Takes a message for a user who is not on this server, to the server that has the user.
    /// </summary>
    internal interface IActionForwardTarget
    {
        void Forward(string ownerID, Message message, string destUserID, ClientType clientType, bool flag, ActionTypeOnChannelIsBusy actionTypeOnChannelIsBusy);
        bool Forward(string ownerID, Message message, string destUserID, bool flag, ActionTypeOnChannelIsBusy actionTypeOnChannelIsBusy);
        bool Forward(string ownerID, Message message, string destUserID, string tag, int number, bool flag);
        void ForwardRemoval(string ownerID, Message message);
    }
}
