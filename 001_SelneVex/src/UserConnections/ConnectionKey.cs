using System.Net.Sockets;

using SelneVex.Core;

namespace UserConnections
{
    /// <summary>
    /// A TCP server engine's record of one connected user: the stream, the user's address and, when
    /// messages are handed over asynchronously, the queue that does it.
    /// </summary>
    internal class ConnectionKey
    {
        private NetworkStream netStream;
        private UserAddress userAddress;
        private volatile bool netStreamDisposed = false;

        public ConnectionKey(NetworkStream stream, UserAddress address)
        {
            this.netStream = stream;
            this.userAddress = address;
        }

        public NetworkStream NetStream
        {
            get { return this.netStream; }
        }

        public UserAddress UserAddress
        {
            get { return this.userAddress; }
        }

        public bool NetStreamDisposed
        {
            get { return this.netStreamDisposed; }
        }

        public AsynMessageQueue AsynMessageQueue { get; set; }

        public void DisposeNetStream()
        {
            this.netStreamDisposed = true;
            this.netStream.Close();
        }
    }
}
