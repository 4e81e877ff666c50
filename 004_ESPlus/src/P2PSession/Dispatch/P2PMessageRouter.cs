/*
 * Routes incoming peer-to-peer session messages to a UDP channel manager or a TCP connector. A
 * host must call MessageTypes, SetLocalIdentity, SetSender and Initialize before ProcessMessage,
 * because ProcessMessage reads the message-type table, contract reader, transport and the two
 * handlers that these calls set. CanProcess lets the caller ask whether a type number belongs to
 * the table. ProcessMessage compares the header's GetPriority value with each invite and Help4UDP
 * constant, decodes the body when the branch needs it, and forwards the result.
 */
using ESPlus.Application.P2PSession;
using Messages;
using System.Linq;
using System.Net;
using P2PTransport;

namespace P2PSession.Dispatch
{
    class P2PMessageRouter : Sinks.ControllerBase
    {
        public void MessageTypes(P2PSessionMessageTypeRoom value) { messageTypes = value; }

        public void SetLocalIdentity(Dispatch2.ContractFactory value) { serializer = value; }

        internal void SetSender(P2PChannelTransport value) { transport = value; }

        /// <summary>
        /// Both handlers come from the context. Each branch below checks its handler for null
        /// before using it, so a message whose handler is missing is dropped.
        /// </summary>
        internal void Initialize(P2PContext context)
        {
            channelManager = context.GetChannelManager();
            connector = context.GetConnector();
        }

        public bool CanProcess(int messageType)
        {
            return messageTypes.Contains(messageType);
        }

        /// <summary>
        /// Always returns null, so this method never produces a reply. A value that matches none of
        /// the constants falls through with no effect.
        /// </summary>
        public Message ProcessMessage(Message message)
        {
            if(message.GetHeader().GetPriority() == messageTypes.InviteTcpP2P)
            {
                // The sender's address data is fetched through the transport, keyed by sender name
                // and client type. This lookup runs even when connector is null.
                UserAddressInfo userInfo = transport.GetUserData(message.GetHeader().GetSenderName(), message.GetHeader().GetClientType());
                if (connector != null)
                {
                    connector.P2PConnectAsyn(userInfo);
                }
            }
            else if(message.GetHeader().GetPriority() == messageTypes.InviteUdpP2P)
            {
                // The UDP invite looks up the peer by the header's user ID rather than by its
                // sender name.
                UserAddressInfo userInfo = transport.GetUserData(message.GetHeader().GetUserID(), message.GetHeader().GetClientType());
                if (channelManager != null)
                {
                    channelManager.P2PConnectAsyn(userInfo);
                }
            }
            else if (message.GetHeader().GetPriority() == messageTypes.Help4UDP_SynAck)
            {
                if (channelManager != null)
                {
                    PublicIPEResponseContract resp = serializer.ReadMessage<PublicIPEResponseContract>(message);

                    // Rebuilds the peer's public endpoint from the IP string and port carried in
                    // the body. IPAddress.Parse throws on a malformed address.
                    channelManager.RaiseMessageReceived(new IPEndPoint(IPAddress.Parse(resp.IP), resp.PublicPort), message.GetHeader().GetSenderName());
                }
            }
            else if (message.GetHeader().GetPriority() == messageTypes.Help4UDP_PMTUTestAck)
            {
                if (channelManager != null)
                {
                    PMTUTestAckContract resp = serializer.ReadMessage<PMTUTestAckContract>(message);
                    channelManager.RaiseChannelAddressReceived(message.GetHeader().GetSenderName(), resp.Pmtu);
                }
            }
            else if (message.GetHeader().GetPriority() == messageTypes.Help4UDP_FeedbackVacancy)
            {
                // The body is decoded and parsed before the channel manager is checked for null,
                // so parsing runs even when there is no channel manager. Buff is parsed whole,
                // from offset 0 to its full length.
                ExpectedVacancyBodyContract resp = serializer.ReadMessage<ExpectedVacancyBodyContract>(message);
                SelneVex.Engine.Udp.Reliable.FeedbackVacancyBody request = SelneVex.Engine.Udp.Reliable.FeedbackVacancyBody.Parse(resp.Buff, 0, resp.Buff.Length);

                if (channelManager != null)
                {
                    channelManager.NotifyFeedbackVacancy(message.GetHeader().GetSenderName(), request);
                }
            }
            else if (message.GetHeader().GetPriority() == messageTypes.Help4UDP_Exit)
            {
                if (channelManager != null)
                {
                    PublicIPEResponseContract resp = serializer.ReadMessage<PublicIPEResponseContract>(message);
                    // The exit body carries an endpoint, which is passed with the sender name when
                    // raising the disconnect.
                    channelManager.RaiseDisconnected(message.GetHeader().GetSenderName(), new IPEndPoint(IPAddress.Parse(resp.IP), resp.PublicPort));
                }
            }
            
            return null;
        }


        private P2PChannels2.P2PChannelManager channelManager;

        private P2PConnector connector;

        private P2PSessionMessageTypeRoom messageTypes;

        private Dispatch2.ContractFactory serializer;

        private P2PChannelTransport transport;
    }
}
