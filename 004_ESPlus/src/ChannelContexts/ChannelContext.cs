using SelneVex;
using SelneVex.Passive;
using Messages;

namespace ChannelContexts
{
    internal interface ChannelContext
    {
        void SetStatus(ConnectionEvents.IChannelSelector selector);
        Monitoring.ConnectionStatusReporter GetConnectionInfo();
        void SetConnectionInfo(Monitoring.ConnectionStatusReporter reporter);
        void SetPacketHandler(MessageSending.ChannelObserver observer);
        /// <summary>
        /// Nullable, so callers must handle a third state besides true and false.
        /// </summary>
        bool? Connected { get; }
        bool IsP2PChannelExist(string userID);
        /// <summary>
        /// To the receiver over its P2P channel where one exists, else to the server; serverOnly
        /// always sends to the server. post queues the message instead of writing it at once.
        /// </summary>
        bool SendMessage(Message message, bool post, bool serverOnly, ActionTypeOnChannelIsBusy actionType);
        /// <summary>
        /// actionType4NoP2PChannel decides what happens when no P2P channel to toUserID exists.
        /// </summary>
        bool SendWithFallback(Message message, ActionTypeOnNoP2PChannel actionType4NoP2PChannel, bool post, string toUserID, ActionTypeOnChannelIsBusy actionType);
    }
}
