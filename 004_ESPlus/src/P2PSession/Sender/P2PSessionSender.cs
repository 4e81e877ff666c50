/*
 * Builds outgoing peer-to-peer session messages and sends them through a message channel, stamping
 * each one with the local peer id. GetUserData and GetPublicEndPoint are request/response queries
 * that return the decoded reply. The other methods are one-way sends, and the invites and Help4UDP
 * notices go to the server addressed to a target peer id. SetPeerId must run first: until it does,
 * currentPeerId is null and IsReady is false. The constructor supplies the channel, contract
 * factory and type table, and the write-only properties can replace them later.
 */
using SelneVex.Engine.Udp;
using Messages;
using P2PTransport;

namespace P2PSession.Sender
{
    /// <summary>
    /// Sender
    /// </summary>
    class P2PSessionSender : P2PChannelTransport
    {
        public P2PSessionSender(Transport2.MessageChannel channel, Dispatch2.ContractFactory serializer, ESPlus.Application.P2PSession.P2PSessionMessageTypeRoom messageTypes)
        {
            this.channel = channel;
            this.serializer = serializer;
            this.messageTypes = messageTypes;
        }

        public bool IsReady => isReady;

        /// <summary>
        /// Stores the id used as the sender on every later message and marks the sender ready.
        /// Nothing shown sets isReady back to false.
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
            bool IpIsSame = address.PrivateIP != address.PublicIP;

            ESPlus.Application.P2PSession.P2PLogonContract logonContract =
                new ESPlus.Application.P2PSession.P2PLogonContract(address, IpIsSame);

            // Logon goes out through Send with false as the second argument, unlike the server
            // sends below, which pass true. If the channel is busy, the send continues.
            channel.Send(serializer.CreateMessage(currentPeerId, messageTypes.P2PLogon, logonContract, ResourceCipher.StringTable.GetString(2232)), false, SelneVex.ActionTypeOnChannelIsBusy.Continue);
        }

        public ESPlus.Application.P2PSession.UserAddressInfo GetUserData(

            string userId, SelneVex.ClientType clientType)
        {
            // Query sends the request and takes the reply tied to the same ReqUserData type. The
            // decoded ResUserDataContract is returned as the UserAddressInfo result.
            Message myRequest = serializer.CreateMessage(currentPeerId, messageTypes.ReqUserData, new ESPlus.Application.P2PSession.ReqUserDataContract(userId, clientType));
            Message response = channel.Query(myRequest, messageTypes.ReqUserData);

            ESPlus.Application.P2PSession.ResUserDataContract resp =
                serializer.ReadMessage<ESPlus.Application.P2PSession.ResUserDataContract>(response);

            return resp;
        }

        public void InviteTcp(string targetPeerId)
        {
            // The invite has no body, since a null contract is passed. The target peer id is
            // passed as the destination argument.
            Message request = serializer.CreateMessage<Routing.InviteRequestContract>(currentPeerId, messageTypes.InviteTcpP2P, null, targetPeerId);

            channel.SendToServer(request, true, SelneVex.ActionTypeOnChannelIsBusy.Continue);
        }

        public void InviteUdp(string targetPeerId)
        {
            Message request = serializer.CreateMessage<Routing.InviteRequestContract>(currentPeerId, messageTypes.InviteUdpP2P, null, targetPeerId);

            channel.SendToServer(request, true, SelneVex.ActionTypeOnChannelIsBusy.Continue);
        }

        public System.Net.IPEndPoint GetPublicEndPoint()
        {
            Message myRequest = serializer.SendEmpty(currentPeerId, messageTypes.GetMyPublicIPE);
            Message response = channel.Query(myRequest, messageTypes.GetMyPublicIPE);

            ESPlus.Application.P2PSession.PublicIPEResponseContract resp = serializer.ReadMessage<ESPlus.Application.P2PSession.PublicIPEResponseContract>(response);
            // Trim removes whitespace around the IP string before parsing. A malformed address
            // makes IPAddress.Parse throw.
            return new System.Net.IPEndPoint(System.Net.IPAddress.Parse(resp.IP.Trim()), resp.PublicPort);
        }


        public void SendFeedbackVacancy(string targetPeerId, SelneVex.Engine.Udp.Reliable.FeedbackVacancyBody body)
        {
            while (true)
            {
                // The buffer is sized to BodyTotalLength and filled from offset 0. The router
                // parses these bytes back from offset 0 using the array's full length.
                byte[] buff = new byte[body.BodyTotalLength];
                body.ToStream(buff, 0);
                ESPlus.Application.P2PSession.ExpectedVacancyBodyContract resp = new ESPlus.Application.P2PSession.ExpectedVacancyBodyContract(buff);
                Message myRequest = serializer.CreateMessage(currentPeerId, messageTypes.Help4UDP_FeedbackVacancy, resp, targetPeerId);

                channel.SendToServer(myRequest, true, SelneVex.ActionTypeOnChannelIsBusy.Continue);
                break;
            }
        }

        public void SendSynAck(string callerPeerID, SelneVex.AgileIPE agileIPE,string targetPeerId)
        {
            while (true)
            {
                ESPlus.Application.P2PSession.PublicIPEResponseContract resp =
                    new ESPlus.Application.P2PSession.PublicIPEResponseContract(agileIPE.IPAddress, agileIPE.Port);

                // The SynAck is addressed to callerPeerID and carries the endpoint taken from
                // agileIPE. The router on the receiving side turns it into an IPEndPoint for
                // RaiseMessageReceived.
                Message myRequest = serializer.CreateMessage(currentPeerId, messageTypes.Help4UDP_SynAck, resp, callerPeerID);

                channel.SendToServer(myRequest, true, SelneVex.ActionTypeOnChannelIsBusy.Continue);

                break;
            }
        }

        public void SendPmtuTestAck(string targetPeerId, ushort pmtu)
        {
            while (true)
            {
                // The pmtu value is the only content of the body. The receiving router passes it
                // with the sender name to RaiseChannelAddressReceived.
                ESPlus.Application.P2PSession.PMTUTestAckContract resp = new ESPlus.Application.P2PSession.PMTUTestAckContract(pmtu);
                Message myRequest = serializer.CreateMessage(currentPeerId, messageTypes.Help4UDP_PMTUTestAck, resp, targetPeerId);

                channel.SendToServer(myRequest, true, SelneVex.ActionTypeOnChannelIsBusy.Continue);
                break;
            }
        }

        public void SendExit(SelneVex.AgileIPE agileIPE, string targetPeerId)
        {
            while (true)
            {
                ESPlus.Application.P2PSession.PublicIPEResponseContract resp =
                    new ESPlus.Application.P2PSession.PublicIPEResponseContract(agileIPE.IPAddress, agileIPE.Port);

                // Exit carries the endpoint from agileIPE, which the receiving router passes to
                // RaiseDisconnected along with the sender name.
                Message myRequest = serializer.CreateMessage(currentPeerId, messageTypes.Help4UDP_Exit, resp, targetPeerId);

                channel.SendToServer(myRequest, true, SelneVex.ActionTypeOnChannelIsBusy.Continue);

                break;
            }
        }


        private bool isReady;

        /// <summary>
        /// Stays null until SetPeerId runs, so any message built before then has a null sender id.
        /// </summary>
        private string currentPeerId;

        private Transport2.MessageChannel channel;

        private Dispatch2.ContractFactory serializer;

        private ESPlus.Application.P2PSession.P2PSessionMessageTypeRoom messageTypes;
    }
}
