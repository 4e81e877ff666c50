using System.Net;
using ESBasic;
using SelneVex;
using SelneVex.Engine.Udp.Reliable;

namespace ReliableUdp
{
    internal interface IFeedbackSender
    {
        /// <summary>
        /// Add and remove handlers in pairs. Pass the same delegate instance to Remove, or the
        /// handler stays attached.
        /// </summary>
        void AddSessionOpenedHandler(CbGeneric<IPEndPoint, string> handler);
        void RemoveSessionOpenedHandler(CbGeneric<IPEndPoint, string> handler);
        void AddFeedbackHandler(CbGeneric<IPEndPoint, FeedbackVacancyBody> handler);
        void RemoveFeedbackHandler(CbGeneric<IPEndPoint, FeedbackVacancyBody> handler);
        void AddEndPointHandler(CbGeneric<IPEndPoint> handler);
        void RemoveEndPointHandler(CbGeneric<IPEndPoint> handler);
        void AddMessageHandler(CbGeneric<IPEndPoint, string, ushort> handler);
        void RemoveMessageHandler(CbGeneric<IPEndPoint, string, ushort> handler);
        /// <summary>
        /// Same signature as P2PChannelTransport.ConnectTo; ForwardToPort also matches.
        /// </summary>
        void ConnectTo(string userID, AgileIPE address, string token);
        void SendFeedback(IPEndPoint remote, FeedbackVacancyBody body);
        void ForwardToPort(string userID, ushort port);
        void CloseSession(string userID);
    }
}
