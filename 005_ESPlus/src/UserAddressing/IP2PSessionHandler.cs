/*
 * Declares address handling for peer-to-peer sessions. It adds and removes users, reads their
 * address data and sets a user's port. It updates a P2P address, sends feedback to a user, and
 * routes or receives an external agile address with an explanation. It also gives the local
 * endpoint.
 */
using SelneVex;
using SelneVex.Engine.Udp.Reliable;
using SelneVex.Server.UserManagement;
using System.Net;

namespace UserAddressing
{
    internal interface IP2PSessionHandler
    {
        ESPlus.Application.P2PSession.UserAddressInfo GetUserData(string userID);
        void RemoveUserAddress(string userID);
        void AddUserAddress(string userID);
        IPEndPoint GetLocalEndPoint();
        void UpdateP2PAddress(P2PAddress address);
        void SendFeedback(string userID, FeedbackVacancyBody body);
        void RouteAgileMessage(string userID, AgileIPE externalAddress, string explanation);
        void ReceiveAgileMessage(AgileIPE externalAddress, string explanation);
        void SetUserPort(string userID, ushort port);
    }
}
