/*
 * Declares a UDP session. Its closed-cause handlers are registered through an add/remove pair. It
 * reports whether it is open, its remote endpoint and its session ID, and Close takes a cause and
 * a notify flag.
 */
using System.Net;
using ESBasic;
using SelneVex.Engine.Udp.Reliable;

namespace UdpSessionTypes
{
    internal interface UdpSessionBase
    {
        void AddClosedHandler(CbGeneric<UdpSessionBase, SessionClosedCause> handler);
        void RemoveClosedHandler(CbGeneric<UdpSessionBase, SessionClosedCause> handler);
        bool IsOpen();
        IPEndPoint GetRemoteEndPoint();
        string GetSessionId();
        void Close(SessionClosedCause cause, bool notify);
    }
}
