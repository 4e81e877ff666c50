using System.Net;
using System.Net.Sockets;

using ESBasic;
using ESBasic.Loggers;
using ESBasic.ObjectManagement.Managers;
using SelneVex.Core;
using SelneVex.Server;

using Listening;
using UserConnections;

namespace SelneVex.Engine.Tcp.Server
{
    /// <summary>
    /// What the text and stream TCP engines share: Initialize listens on Port through TcpAcceptEngine;
    /// each accepted connection gets a ConnectionKey from CreateContextKey and is read by the engine;
    /// each message goes to MessageHandler and its answer back to the sender.
    /// </summary>
    public abstract class BaseTcpEngine : IConnectionCounter
    {
        protected IAgileLogger esfLogger = new EmptyAgileLogger();
        protected volatile bool disposed = false;
        /// <summary>
        /// The size of the buffer a connection reads a message header into.
        /// </summary>
        protected int _clientBufferSize = 1024;
        private TcpAcceptEngine acceptEngine = null;
        private ObjectManager<UserAddress, ConnectionKey> connections = new ObjectManager<UserAddress, ConnectionKey>();

        public event CbGeneric<UserAddress, DisconnectedType> UserDisconnected;

        public event CbGeneric<UserAddress, byte[]> InvalidMessageReceived;

        public abstract ContractFormatStyle ContractFormatStyle { get; }

        public int Port { get; set; }

        /// <summary>
        /// The largest message, header included, a user may send.
        /// </summary>
        public int MaxMessageSize { get; set; } = 1024 * 1024;

        /// <summary>
        /// When true, each connection's messages are handled on a thread of their own while reading goes on.
        /// </summary>
        public bool AsynMessageQueueEnabled { get; set; }

        public IMessageHandler MessageHandler { get; set; }

        public IAgileLogger EsfLogger
        {
            set { this.esfLogger = value; }
        }

        public int ConnectionCount
        {
            get { return this.connections.Count; }
        }

        int IConnectionCounter.GetConnectionCount()
        {
            return this.connections.Count;
        }

        public void Initialize()
        {
            this.acceptEngine = new TcpAcceptEngine(this.Port, false);
            this.acceptEngine.SetConnectionCounter(this);
            this.acceptEngine.ClientConnected += new CbGeneric<NetworkStream, EndPoint>(this.OnClientConnected);
            this.acceptEngine.Start();
        }

        internal void OnClientConnected(NetworkStream stream, EndPoint endPoint)
        {
            // A stand-alone engine is no part of an application-server cluster: its users are on server 0.
            UserAddress address = new UserAddress((IPEndPoint)endPoint, 0);
            ConnectionKey key = this.CreateContextKey(stream, address);
            if (this.AsynMessageQueueEnabled && key.AsynMessageQueue == null)
            {
                key.AsynMessageQueue = new AsynMessageQueue(key, this.HandOverMessage);
            }
            this.connections.Add(address, key);
            this.ReceiveFirstMessage(key);
        }

        internal abstract ConnectionKey CreateContextKey(NetworkStream stream, UserAddress userAddress);

        internal abstract void ReceiveFirstMessage(ConnectionKey key);

        protected abstract void ServeOverLap(System.IAsyncResult ar);

        internal void HandOverMessage(ConnectionKey key, IMessage message)
        {
            byte[] answer = this.MessageHandler.HandleMessage(message);
            if (answer != null)
            {
                lock (key)
                {
                    key.NetStream.Write(answer, 0, answer.Length);
                }
            }
        }

        protected void DisposeUser(UserAddress address, DisconnectedType disconnectedType)
        {
            ConnectionKey key;
            lock (this.connections)
            {
                key = this.connections.Get(address);
                if (key == null)
                {
                    return;
                }
                this.connections.Remove(address);
            }
            key.DisposeNetStream();
            if (this.UserDisconnected != null)
            {
                this.UserDisconnected(address, disconnectedType);
            }
        }

        protected void HandleInvalidMessage(UserAddress address, byte[] data)
        {
            if (this.InvalidMessageReceived != null)
            {
                this.InvalidMessageReceived(address, data);
            }
        }

        public void Dispose()
        {
            this.disposed = true;
            if (this.acceptEngine != null)
            {
                this.acceptEngine.Stop();
            }
            foreach (ConnectionKey key in this.connections.GetAll())
            {
                this.DisposeUser(key.UserAddress, DisconnectedType.NetworkInterrupted);
            }
        }
    }
}
