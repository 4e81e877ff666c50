/*
 * Read-only view of reliable UDP sessions: outgoing state for one destination endpoint or for all
 * of them, and all incoming states.
 */
namespace SelneVex.Engine.Udp.Reliable
{
    using ESBasic;
    using System.Collections.Generic;
    using System.Net;

    public interface IUdpSessionStateViewer
    {
        OutUdpSessionState GetOutUdpSessionState(IPEndPoint destIPE);
        List<OutUdpSessionState> GetOutUdpSessionStates();

        List<InUdpSessionState> GetInUdpSessionStates();
    }
}
