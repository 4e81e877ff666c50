using System.Net;

namespace SelneVex.Engine.Udp
{
    /// <summary>
    /// A UDP socket a contract reads datagrams from.
    /// </summary>
    internal interface IUdpClient
    {
        /// <summary>
        /// Waits for one datagram and sets remoteEndPoint to its sender.
        /// </summary>
        byte[] Receive(ref IPEndPoint remoteEndPoint);
    }
}
