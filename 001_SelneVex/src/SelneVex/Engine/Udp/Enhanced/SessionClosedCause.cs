namespace SelneVex.Engine.Udp.Enhanced
{
    /// <summary>
    /// Why a UdpSession closed.
    /// </summary>
    internal enum SessionClosedCause
    {
        ResendTimeout,
        PingTimeout,
        SocketException,
        SessionReset,
        DatagramIDOutOfRange
    }
}
