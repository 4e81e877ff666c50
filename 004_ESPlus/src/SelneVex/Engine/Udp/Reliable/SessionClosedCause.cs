/*
 * Reasons a reliable UDP session closed, FeedbackTimeout being 0.
 */
namespace SelneVex.Engine.Udp.Reliable
{
    public enum SessionClosedCause { FeedbackTimeout, ResendTimeout, SocketException, DestExit, HeartBeatTimeout, ActiveClose, DestClose, DestIdentityChanged }   
}
