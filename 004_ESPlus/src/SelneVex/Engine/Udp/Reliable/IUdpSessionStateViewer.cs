/*
 * Reads reliable-UDP session state: one outgoing session by endpoint, or all outgoing or incoming
 * ones.
 */
using System.Collections.Generic;
using System.Net;

namespace SelneVex.Engine.Udp.Reliable
{
    public interface IUdpSessionStateViewer
    {
        OutUdpSessionState GetOutUdpSessionState(IPEndPoint destIPE);
        List<OutUdpSessionState> GetOutUdpSessionStates();
        List<InUdpSessionState> GetInUdpSessionStates();
    }
}
