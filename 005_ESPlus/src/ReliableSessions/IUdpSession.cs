/*
 * Declares a reliable UDP session with a peer endpoint and an ID. It can be closed with a cause,
 * optionally notifying the destination, and its closed handlers take a session and a cause.
 */
using System.Net;
using ESBasic;
using SelneVex.Engine.Udp.Reliable;

namespace ReliableSessions
{
    internal interface IUdpSession
    {
        void AddSessionClosedHandler(CbGeneric<IUdpSession, SessionClosedCause> handler);
        void RemoveSessionClosedHandler(CbGeneric<IUdpSession, SessionClosedCause> handler);

        bool IsClosed();
        IPEndPoint GetPeerEndPoint();
        string GetSessionId();

        void Close(SessionClosedCause reason, bool notifyDest);
    }
}
