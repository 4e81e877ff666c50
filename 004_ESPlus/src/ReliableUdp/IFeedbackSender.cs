/*
 * Declares the relay side of reliable UDP. Handlers for received messages, vacancy feedback,
 * disconnects and channel addresses each receive the remote endpoint first, and each is registered
 * through an add/remove pair. The remaining calls forward sends, feedback and addresses, or send
 * to a user's public endpoint.
 */
using System.Net;
using ESBasic;
using SelneVex;
using SelneVex.Engine.Udp.Reliable;

namespace ReliableUdp
{
    internal interface IFeedbackSender
    {
        void AddMessageReceivedHandler(CbGeneric<IPEndPoint, string> handler);
        void RemoveMessageReceivedHandler(CbGeneric<IPEndPoint, string> handler);
        void AddFeedbackVacancyHandler(CbGeneric<IPEndPoint, FeedbackVacancyBody> handler);
        void RemoveFeedbackVacancyHandler(CbGeneric<IPEndPoint, FeedbackVacancyBody> handler);
        void AddDisconnectedHandler(CbGeneric<IPEndPoint> handler);
        void RemoveDisconnectedHandler(CbGeneric<IPEndPoint> handler);
        /// <summary>
        /// This handler receives an endpoint, a string and a ushort, which is the shape
        /// ForwardAddress sends with the endpoint added.
        /// </summary>
        void AddChannelAddressHandler(CbGeneric<IPEndPoint, string, ushort> handler);
        void RemoveChannelAddressHandler(CbGeneric<IPEndPoint, string, ushort> handler);
        /// <summary>
        /// Same signature as P2PChannelTransport.SendSynAck; ForwardAddress matches SendPmtuTestAck.
        /// </summary>
        void ForwardSend(string userID, AgileIPE address, string token);
        void ForwardFeedbackToChannel(IPEndPoint remote, FeedbackVacancyBody body);
        void ForwardAddress(string userID, ushort port);
        void SendToPublicEndPoint(string userID);
    }
}
