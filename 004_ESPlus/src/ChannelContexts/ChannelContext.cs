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
        bool SendMessage(Message message, bool encrypt, bool compress, ActionTypeOnChannelIsBusy actionType);
        /// <summary>
        /// actionType4NoP2PChannel decides what happens when no P2P channel to toUserID exists.
        /// </summary>
        bool SendWithFallback(Message message, ActionTypeOnNoP2PChannel actionType4NoP2PChannel, bool encrypt4P2PChannel, string toUserID, ActionTypeOnChannelIsBusy actionType);
    }
}
