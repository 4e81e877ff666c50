/*
 * Reasons a reliable UDP session closed, from timeouts to either side closing it.
 */
namespace SelneVex.Engine.Udp.Reliable
{
    public enum SessionClosedCause
    {
        FeedbackTimeout, ResendTimeout, SocketException, DestExit, HeartBeatTimeout, ActiveClose, DestClose, DestIdentityChanged
    }
}
