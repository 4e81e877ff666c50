/*
 * Picks the receiver for a connection from the format style: Stream selects the binary-message
 * receivers, and any other style selects the text receivers, for TCP streams and UDP clients
 * alike. The helper is cast to the interface that the chosen receiver needs. A helper whose type
 * does not match the style therefore makes the cast throw InvalidCastException.
 */
using System.Net.Sockets;

using SelneVex;
using SelneVex.Core;
using SelneVex.Engine.ContractStyle.Stream;
using SelneVex.Engine.ContractStyle.Text;
using SelneVex.Engine.Udp;

using TextReceiving;
using UdpReceiving;

namespace ContractFactories
{
    /// <summary>
    /// Creates the stream or text contract for a TCP stream or a UDP client.
    /// </summary>
    internal static class ContractFactory
    {
        /// <summary>
        /// The endpoint ipe is passed only to the TCP receivers; the UDP variant takes no endpoint
        /// argument.
        /// </summary>
        public static IContract CreateTcpContract(ContractFormatStyle style, NetworkStream stream, IContractHelper helper, AgileIPE ipe, int bufferSize, int maxMessageSize)
        {
            if (style == ContractFormatStyle.Stream)
            {
                return new StreamReceiver(stream, (IStreamContractHelper)helper, ipe, bufferSize, maxMessageSize);
            }
            return new TextStreamReceiver(stream, (ITextContractHelper)helper, ipe, bufferSize, maxMessageSize);
        }

        public static IContract CreateUdpContract(ContractFormatStyle style, IUdpClient udpClient, IContractHelper helper, int bufferSize, int maxMessageSize)
        {
            if (style == ContractFormatStyle.Stream)
            {
                return new UdpMessageReceiver(udpClient, (IStreamContractHelper)helper, bufferSize, maxMessageSize);
            }
            return new UdpTextContract(udpClient, (ITextContractHelper)helper, bufferSize, maxMessageSize);
        }
    }
}
