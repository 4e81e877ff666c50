/*
 * Routes outgoing messages either over a direct peer-to-peer channel or through the server
 * connection. MessageRouter keeps a session, a channel selector and a peer channel manager, all
 * set in the constructor. A null selector or manager is replaced by a default, so later calls use
 * both without checking for null. Both send methods ask the manager whether a channel to the
 * receiver exists and otherwise send through the session. DefaultP2PChannelManager reports no
 * channels, so with it every message goes to the server.
 */
using System.Runtime.CompilerServices;
using ChannelContexts;
using ConnectionEvents;
using MessageSending;
using Messages;
using Monitoring;
using SelneVex;
using SelneVex.Passive;
using Transport;

namespace P2PNetworking
{
    internal class MessageRouter : ChannelContext
    {
        private IChannelSelector channelSelector;
        private ChannelObserver p2pChannelManager;
        private ConnectionStatusReporter session;

        public MessageRouter(ConnectionStatusReporter session, IChannelSelector selector, ChannelObserver manager)
        {
            this.SetConnectionInfo(session);
            this.SetStatus(selector);
            this.SetPacketHandler(manager);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [SpecialName]
        public void SetStatus(IChannelSelector selector)
        {
            // A null selector is replaced by a ChannelHandler, so the field is never null once the
            // constructor has run.
            channelSelector = selector ?? new ChannelHandler();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [SpecialName]
        public void SetPacketHandler(ChannelObserver manager)
        {
            // A null manager becomes a DefaultP2PChannelManager, whose IsP2PChannelExist always
            // returns false, so every send falls through to the session.
            p2pChannelManager = manager ?? new DefaultP2PChannelManager();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [SpecialName]
        public void SetConnectionInfo(ConnectionStatusReporter reporter)
        {
            session = reporter;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [SpecialName]
        public ConnectionStatusReporter GetConnectionInfo()
        {
            return session;
        }

        public bool? Connected
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                // Returns null, meaning unknown, whenever session is not a ClientSettings,
                // including when it is null; otherwise returns what IsConnected reports.
                if (!(session is ClientSettings settings))
                {
                    return null;
                }
                return settings.IsConnected();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsP2PChannelExist(string userID)
        {
            return p2pChannelManager.IsP2PChannelExist(userID);
        }

        public bool SendMessage(Message message, bool post, bool serverOnly, ActionTypeOnChannelIsBusy actionType)
        {
            string receiverID = message.GetHeader().GetReceiverName();
            // Uses the peer channel only when all three checks pass: serverOnly is false, the
            // receiver is not a server user, and a channel exists. For example, receiver "bob"
            // with serverOnly false and an open channel goes peer-to-peer; the same message with
            // serverOnly true goes to the server.
            if (!serverOnly && !NetServer.IsServerUser(receiverID) && p2pChannelManager.IsP2PChannelExist(receiverID))
            {
                return p2pChannelManager.SendMessage(receiverID, message, post, actionType);
            }
            // This path requires session to be a ClientSettings.
            return ((ClientSettings)session).SendMessage(message, post, actionType);
        }

        public bool SendWithFallback(Message message, ActionTypeOnNoP2PChannel actionType4NoP2PChannel, bool post, string toUserID, ActionTypeOnChannelIsBusy actionType)
        {
            // The receiver is taken from toUserID rather than the message header, and server users
            // are not excluded here.
            if (p2pChannelManager.IsP2PChannelExist(toUserID))
            {
                return p2pChannelManager.SendMessage(toUserID, message, post, actionType);
            }
            // Discard gives up with false without trying the server; any other action falls back
            // to the server connection.
            if (actionType4NoP2PChannel == ActionTypeOnNoP2PChannel.Discard)
            {
                return false;
            }
            return ((ClientSettings)session).SendMessage(message, post, actionType);
        }
    }

    /// <summary>
    /// The P2P channel manager of a client without P2P: there is no channel to anyone.
    /// </summary>
    internal class DefaultP2PChannelManager : ChannelObserver
    {
        public bool IsP2PChannelExist(string userID)
        {
            return false;
        }

        public bool SendMessage(string userID, Message message, bool post, ActionTypeOnChannelIsBusy actionType)
        {
            return false;
        }
    }
}
