using Messages;
using SelneVex;

namespace Messaging.Sending
{
    /// <summary>
    /// The sender a cluster node hands messages to that arrive for its own users.
    /// </summary>
    internal interface ChannelSender
    {
        /// <summary>
        /// Handles a message as this server handles one from its own clients: the reply, or null.
        /// </summary>
        Message ProcessMessage(Message message);

        /// <summary>
        /// Sends a message to the user its header names as receiver, here or through the cluster.
        /// </summary>
        void DispatchMessage(Message message);

        bool QueueMessage(Message message, string destLoginID, string tag, int number, bool flag);

        /// <summary>
        /// Sends over the connection of the given address.
        /// </summary>
        bool SendMessage(bool post, Message message, System.Net.IPEndPoint address, ActionTypeOnChannelIsBusy action);
    }

    /// <summary>
    /// Takes a message for a user who is not on this server, to the server that has the user.
    /// </summary>
    internal interface IActionForwardTarget
    {
        void Forward(string ownerID, Message message, string destUserID, ClientType clientType, bool flag, ActionTypeOnChannelIsBusy actionTypeOnChannelIsBusy);
        bool Forward(string ownerID, Message message, string destUserID, bool flag, ActionTypeOnChannelIsBusy actionTypeOnChannelIsBusy);
        bool Forward(string ownerID, Message message, string destUserID, string tag, int number, bool flag);
        bool ForwardRemoval(string ownerID, Message message);
    }
}
