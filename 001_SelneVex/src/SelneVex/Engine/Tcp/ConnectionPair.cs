using System.Net;
using System.Net.Sockets;

namespace SelneVex.Engine.Tcp
{
    /// <summary>
    /// One client of a TCPProxy and the proxy's connection to the server on its behalf, with a read
    /// buffer for each side and the bytes passed each way.
    /// </summary>
    public class ConnectionPair
    {
        private NetworkStream clientStream;
        private NetworkStream proxyStream;
        private IPEndPoint clientIPE;
        private byte[] proxyBuffer;
        private byte[] clientBuffer;
        private int proxyPort;

        public ConnectionPair(NetworkStream clientStream, NetworkStream proxyStream, IPEndPoint clientIPE, int proxyBufferSize, int clientBufferSize, int proxyPort)
        {
            this.clientStream = clientStream;
            this.proxyStream = proxyStream;
            this.clientIPE = clientIPE;
            this.proxyBuffer = new byte[proxyBufferSize];
            this.clientBuffer = new byte[clientBufferSize];
            this.proxyPort = proxyPort;
        }

        public NetworkStream ClientStream
        {
            get { return this.clientStream; }
        }

        /// <summary>
        /// The proxy's stream to the server.
        /// </summary>
        public NetworkStream ProxyStream
        {
            get { return this.proxyStream; }
        }

        public IPEndPoint ClientIPE
        {
            get { return this.clientIPE; }
        }

        public byte[] ClientBuffer
        {
            get { return this.clientBuffer; }
        }

        public byte[] ProxyBuffer
        {
            get { return this.proxyBuffer; }
        }

        /// <summary>
        /// The local port of the proxy's connection to the server.
        /// </summary>
        public int ProxyPort
        {
            get { return this.proxyPort; }
        }

        public uint BytesFromClient { get; internal set; }

        public uint BytesFromServer { get; internal set; }

        public void Dispose()
        {
            this.clientStream.Close();
            this.proxyStream.Close();
        }
    }
}
