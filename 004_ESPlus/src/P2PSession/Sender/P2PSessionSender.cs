using SelneVex.Engine.Udp;
using Messages;

namespace P2PSession.Sender
{
    /// <summary>
    /// Sender
    /// </summary>
    class P2PSessionSender : P2PChannelTransport
    {
        /// <summary>
        /// Becomes true only after SetPeerId; nothing in this class resets it.
        /// </summary>
        public bool IsReady => isReady;

        /// <summary>
        /// Every outgoing message is stamped with this id, so call this before any send or query,
        /// or messages go out with a null sender.
        /// </summary>
        public void SetPeerId(string peerId)
        {
            currentPeerId = peerId;

            isReady = true;
        }

        public Transport2.MessageChannel Channel { set => channel = value; }

        public Dispatch2.ContractFactory Serializer { set => serializer = value; }

        public ESPlus.Application.P2PSession.P2PSessionMessageTypeRoom MessageTypes { set => messageTypes = value; }

        public void SendLogon(SelneVex.Server.UserManagement.P2PAddress address)
        {
            // The flag is true when the private and public addresses differ, despite its name.
            bool IpIsSame = address.PrivateIP != address.PublicIP;

            ESPlus.Application.P2PSession.P2PLogonContract logonContract =
                new ESPlus.Application.P2PSession.P2PLogonContract(address, IpIsSame);

            // Sent with busy action Continue and a second argument of false, so logon does not
            // wait for a reply.
            channel.Send(serializer.CreateMessage(currentPeerId, messageTypes.P2PLogon, logonContract, ResourceCipher.StringTable.GetString(2232)), false, SelneVex.ActionTypeOnChannelIsBusy.Continue);
        }

        /// <summary>
        /// Blocks on a query to the server and returns the response contract as the caller's
        /// address info.
        /// </summary>
        public ESPlus.Application.P2PSession.UserAddressInfo GetUserData(

            string userId, SelneVex.ClientType clientType)
        {
            IMsgPara myRequest = serializer.CreateMessage(currentPeerId, messageTypes.ReqUserData, new ESPlus.Application.P2PSession.ReqUserDataContract(userId, clientType));
            IMsgPara response = channel.Query(myRequest, messageTypes.ReqUserData);

            ESPlus.Application.P2PSession.ResUserDataContract resp =
                serializer.Deserialize<ESPlus.Application.P2PSession.ResUserDataContract>(response);

            return resp;
        }

        public void InviteTcp(string targetPeerId)
        {
            // Posted without waiting for a reply; the server is expected to forward it to the
            // target peer.
            IMsgPara request = serializer.CreateMessage<Routing.InviteRequestContract>(currentPeerId, messageTypes.InviteTcpP2P, null, targetPeerId);

            channel.Post(request);
        }

        public void InviteUdp(string targetPeerId)
        {
            IMsgPara request = serializer.CreateMessage<Routing.InviteRequestContract>(currentPeerId, messageTypes.InviteUdpP2P, null, targetPeerId);

            channel.Post(request);
        }

        /// <summary>
        /// Asks the server which endpoint it sees this peer on. The IP is trimmed before parsing,
        /// since IPAddress.Parse throws on malformed text.
        /// </summary>
        public System.Net.IPEndPoint GetPublicEndPoint()
        {
            IMsgPara myRequest = serializer.CreateMessage(currentPeerId, messageTypes.GetMyPublicIPE);
            IMsgPara response = channel.Query(myRequest, messageTypes.GetMyPublicIPE);

            ESPlus.Application.P2PSession.PublicIPEResponseContract resp = serializer.Deserialize<ESPlus.Application.P2PSession.PublicIPEResponseContract>(response);
            return new System.Net.IPEndPoint(System.Net.IPAddress.Parse(resp.IP.Trim()), resp.PublicPort);
        }


        public void SendFeedbackVacancy(string targetPeerId, SelneVex.Engine.Udp.Reliable.FeedbackVacancyBody body)
        {
            // The loop body runs exactly once and then breaks.
            while (true)
            {
                // The body is serialized into a buffer of exactly BodyTotalLength bytes and
                // carried as raw bytes inside the contract. The receiver parses it back with
                // FeedbackVacancyBody.Parse.
                byte[] buff = new byte[body.BodyTotalLength];
                body.ToStream(buff, 0);
                ESPlus.Application.P2PSession.ExpectedVacancyBodyContract resp = new ESPlus.Application.P2PSession.ExpectedVacancyBodyContract(buff);
                IMsgPara myRequest = serializer.CreateMessage(currentPeerId, messageTypes.Help4UDP_FeedbackVacancy, resp, targetPeerId);

                channel.Post(myRequest);
                break;
            }
        }

        public void SendSynAck(string callerPeerID, SelneVex.AgileIPE agileIPE,string targetPeerId)
        {
            while (true)
            {
                ESPlus.Application.P2PSession.PublicIPEResponseContract resp =
                    new ESPlus.Application.P2PSession.PublicIPEResponseContract(agileIPE.IPAddress, agileIPE.Port);

                // Addressed to callerPeerID rather than targetPeerId, so the SynAck goes back to
                // the peer that started the exchange.
                IMsgPara myRequest = serializer.CreateMessage(currentPeerId, messageTypes.Help4UDP_SynAck, resp, callerPeerID);

                channel.Post(myRequest);

                break;
            }
        }

        public void SendPmtuTestAck(string targetPeerId, ushort pmtu)
        {
            while (true)
            {
                ESPlus.Application.P2PSession.PMTUTestAckContract resp = new ESPlus.Application.P2PSession.PMTUTestAckContract(pmtu);
                IMsgPara myRequest = serializer.CreateMessage(currentPeerId, messageTypes.Help4UDP_PMTUTestAck, resp, targetPeerId);

                channel.Post(myRequest);
                break;
            }
        }

        /// <summary>
        /// Carries this side's endpoint so the receiver can tell which channel to drop.
        /// </summary>
        public void SendExit(SelneVex.AgileIPE agileIPE, string targetPeerId)
        {
            while (true)
            {
                ESPlus.Application.P2PSession.PublicIPEResponseContract resp =
                    new ESPlus.Application.P2PSession.PublicIPEResponseContract(agileIPE.IPAddress, agileIPE.Port);

                IMsgPara myRequest = serializer.CreateMessage(currentPeerId, messageTypes.Help4UDP_Exit, resp, targetPeerId);

                channel.Post(myRequest);

                break;
            }
        }


        private bool isReady;

        private string currentPeerId;

        private Transport2.MessageChannel channel;

        private Dispatch2.ContractFactory serializer;

        private ESPlus.Application.P2PSession.P2PSessionMessageTypeRoom messageTypes;
    }
}
