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
        /// A lookup needs the client type as well as the user ID, unlike RemoveUser and ClearUser.
        /// </summary>
        UserAddressInfo GetUserData(string userID, ClientType clientType);
        void RemoveUser(string userID);
        void ClearUser(string userID);
        IPEndPoint GetLocalEndPoint();
        void RegisterAddress(P2PAddress address);
        void SendFeedback(string userID, FeedbackVacancyBody body);
        void ConnectTo(string userID, AgileIPE address, string token);
        void PunchHole(AgileIPE address, string userID);
        void ForwardToPort(string userID, ushort port);
    }
}
