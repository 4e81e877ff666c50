/*
 * Declares the P2P signalling transport. It looks up a user's address data and invites a peer to
 * TCP or UDP. It returns a public endpoint and sends logon, vacancy feedback, SYN-ACK, exit and
 * PMTU-test acknowledgements, mostly addressed by peer ID.
 */
using System.Net;
using SelneVex;
using SelneVex.Engine.Udp.Reliable;
using SelneVex.Server.UserManagement;
using ESPlus.Application.P2PSession;

namespace P2PTransport
{
    internal interface P2PChannelTransport
    {
        /// <summary>
        /// A lookup needs the client type as well as the user ID.
        /// </summary>
        UserAddressInfo GetUserData(string userID, ClientType clientType);
        void InviteTcp(string targetPeerId);
        void InviteUdp(string targetPeerId);
        IPEndPoint GetPublicEndPoint();
        void SendLogon(P2PAddress address);
        void SendFeedbackVacancy(string targetPeerId, FeedbackVacancyBody body);
        void SendSynAck(string callerPeerID, AgileIPE agileIPE, string targetPeerId);
        void SendExit(AgileIPE agileIPE, string targetPeerId);
        void SendPmtuTestAck(string targetPeerId, ushort pmtu);
    }
}
