using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ESBasic;
using ESBasic.Loggers;
using HostServices;
using Listening;
using Messages;
using Messaging.Packets;
using SelneVex;
using SelneVex.Core;
using SelneVex.Server;
using Transport;

namespace SecureSocketServer
{
    /// <summary>
    /// The listening side of the binary TCP transport: accepts connections, keeps one session per
    /// connection, hands every complete message to the session handler and sends its reply back.
    /// Subclasses decide how a connection's stream is made and read.
    /// </summary>
    internal abstract class ConnectionBase : ITlsHandler, IConnectionCounter
    {
        private readonly ConcurrentDictionary<IPEndPoint, IConnection> sessions = new ConcurrentDictionary<IPEndPoint, IConnection>();
        private TcpAcceptEngine acceptEngine;
        private Timer expiredTimer;
        private ClusterServiceBase sessionHandler;
        private ChannelManagerBase channelManager;
        private INotifier notifier;
        private LocalIdentity identity;
        private string serverID;
        private string ipAddressBinding;
        private int port;
        private int maxMessageLength = 1024 * 1024;
        private int writeTimeout = -1;
        private int tcpExpiredSpanInSecs;
        private bool clusterMode;
        private bool isStopped = true;

        public event CbGeneric<IPEndPoint> SomeOneConnected;
        public event CbGeneric<IPEndPoint, DisconnectedType> SomeOneDisconnected;
        public event CbGeneric<IPEndPoint, string, ClientType> ConnectionBound;
        public event CbGeneric<IPEndPoint> SomeOneActivated;

        public abstract ChannelInfo GetReceiveMode();
        public abstract void SetOwner(SerializationBase.IRequestSender sender);
        public abstract SerializationBase.IRequestSender GetOwner();
        internal abstract IConnection CreateConnection(NetworkStream networkStream, IPEndPoint remoteEndPoint);
        internal abstract void BeginReceive(IConnection session);
        protected abstract void OnReceiveCompleted(IAsyncResult result);

        protected IAgileLogger Logger { get; private set; } = new EmptyAgileLogger();

        /// <summary>
        /// A listening server always proves its licence credential before it starts.
        /// </summary>
        protected bool RequireCredential
        {
            get { return true; }
        }

        /// <summary>
        /// The longest message a session accepts.
        /// </summary>
        protected int SessionOptions
        {
            get { return this.maxMessageLength; }
        }

        protected bool IsStopped
        {
            get { return this.isStopped; }
        }

        public int Port
        {
            get { return this.port; }
        }

        public int ConnectionCount
        {
            get { return this.sessions.Count; }
        }

        public int MaxConnectionCount
        {
            get { return AuthorizationVerifier.MaxConnectionCount; }
        }

        public string ServerID
        {
            get { return this.serverID; }
        }

        public int SocketSendBuffSize { get; set; } = 8192;
        public int MaxChannelCacheSize { get; set; }
        public bool IPv6Enabled { get; set; }
        public bool AsynConnectionEvent { get; set; }
        public int UncompletedSendingCount4Busy { get; set; }

        public int GetConnectionCount()
        {
            return this.sessions.Count;
        }

        protected int GetBufferSize()
        {
            return 8192;
        }

        public void SetServerID(string id) { this.serverID = id; }
        public void SetClusterMode(bool mode) { this.clusterMode = mode; }
        public void SetChannelManager(ChannelManagerBase manager) { this.channelManager = manager; }
        public void SetLogger(IAgileLogger logger) { this.Logger = logger; }
        public void SetIPAddressBinding(string ip) { this.ipAddressBinding = ip; }
        public string GetIPAddressBinding() { return this.ipAddressBinding; }
        public void SetPort(int value) { this.port = value; }
        public void SetMaxMessageLength(int maxLength) { this.maxMessageLength = maxLength; }
        public void SetSessionHandler(ClusterServiceBase handler) { this.sessionHandler = handler; }
        public void SetNotifier(INotifier value) { this.notifier = value; }
        public void SetWriteTimeout(int timeoutInMSecs) { this.writeTimeout = timeoutInMSecs; }
        public void SetTcpExpiredSpanInSecs(int spanInSecs) { this.tcpExpiredSpanInSecs = spanInSecs; }

        public void SetIdentity(LocalIdentity localIdentity)
        {
            this.identity = localIdentity;
            this.SetOwner(this.CreateOwner());
        }

        /// <summary>
        /// The reader of the connections' frames that SetIdentity hands to SetOwner.
        /// </summary>
        protected virtual SerializationBase.IRequestSender CreateOwner()
        {
            return new SslServer();
        }

        /// <summary>
        /// Starts listening. Connections silent for longer than the expired span are closed.
        /// </summary>
        public virtual void Initialize()
        {
            this.acceptEngine = new TcpAcceptEngine(this.port, false, this.ipAddressBinding);
            this.acceptEngine.SetConnectionCounter(this);
            this.acceptEngine.SetSendBufferSize(this.SocketSendBuffSize);
            this.acceptEngine.ClientConnected += (stream, endPoint) => this.OnClientConnected(stream, (IPEndPoint)endPoint);
            this.isStopped = false;
            this.acceptEngine.Start();
            if (this.tcpExpiredSpanInSecs > 0)
            {
                this.expiredTimer = new Timer(state => this.CloseExpiredSessions(), null, 1000, 1000);
            }
        }

        /// <summary>
        /// Takes an accepted connection: makes its session and starts reading it.
        /// </summary>
        internal void OnClientConnected(NetworkStream stream, IPEndPoint remoteEndPoint)
        {
            this.isStopped = false;
            stream.WriteTimeout = this.writeTimeout;
            IConnection session = this.CreateConnection(stream, remoteEndPoint);
            ClientSession clientSession = session as ClientSession;
            if (clientSession != null)
            {
                clientSession.GetMessageQueue().Handler = message => this.HandleMessage(session, message);
            }
            this.sessions[remoteEndPoint] = session;
            this.SomeOneConnected?.Invoke(remoteEndPoint);
            this.BeginReceive(session);
        }

        private void CloseExpiredSessions()
        {
            foreach (IConnection session in this.sessions.Values)
            {
                if ((DateTime.Now - session.LastActiveTime).TotalSeconds > this.tcpExpiredSpanInSecs)
                {
                    this.CloseSession(session, DisconnectedType.NetworkInterrupted);
                }
            }
        }

        protected void OnDataReceived(IConnection session, byte[] buffer)
        {
            session.LastActiveTime = DateTime.Now;
        }

        protected void OnInvalidMessage(IPEndPoint endPoint, MessageInvalidType invalidType)
        {
        }

        protected bool UseMessageQueue()
        {
            return false;
        }

        protected bool CanContinueReceiving(IConnection session)
        {
            return !session.IsClosed();
        }

        /// <summary>
        /// A message passes only if the channel manager lets it through in the connection's state;
        /// the session handler's reply, if any, goes back on the same connection. The message
        /// keeps the address it came from.
        /// </summary>
        internal void HandleMessage(IConnection session, Message message)
        {
            message.SetRemoteEndPoint(session.GetRemoteEndPoint());
            session.ClientType = message.GetHeader().GetClientType();
            this.SomeOneActivated?.Invoke(session.GetRemoteEndPoint());
            if (this.channelManager != null && !this.channelManager.AllowConnection(session.GetRemoteEndPoint(), session.Status, message))
            {
                return;
            }
            Message reply = this.sessionHandler.ProcessMessage(message);
            if (reply != null)
            {
                session.Send(reply.ToStream());
            }
        }

        /// <summary>
        /// A device has logged on over this connection: its channel is bound to the login ID.
        /// </summary>
        public void AddUserEndPoint(IPEndPoint endPoint, string loginID)
        {
            IConnection session;
            if (this.sessions.TryGetValue(endPoint, out session))
            {
                session.Status = ChannelStatus.Bound;
                this.ConnectionBound?.Invoke(endPoint, loginID, session.ClientType);
            }
        }

        public Message ProcessMessage(Message message)
        {
            return this.sessionHandler.ProcessMessage(message);
        }

        public bool SendMessage(IPEndPoint endPoint, Message message)
        {
            IConnection session;
            if (endPoint == null || !this.sessions.TryGetValue(endPoint, out session))
            {
                return false;
            }
            try
            {
                session.Send(message.ToStream());
                return true;
            }
            catch (Exception ex)
            {
                if (ex is IOException || ex is ObjectDisposedException)
                {
                    this.CloseSession(session, DisconnectedType.NetworkInterrupted);
                    return false;
                }
                throw;
            }
        }

        public void CloseConnection(IPEndPoint endPoint, DisconnectedType disconnectedType)
        {
            IConnection session;
            if (this.sessions.TryGetValue(endPoint, out session))
            {
                this.CloseSession(session, disconnectedType);
            }
        }

        protected void CloseSession(IConnection session, DisconnectedType disconnectedType)
        {
            IConnection removed;
            if (!this.sessions.TryRemove(session.GetRemoteEndPoint(), out removed))
            {
                return;
            }
            session.Close();
            this.SomeOneDisconnected?.Invoke(session.GetRemoteEndPoint(), disconnectedType);
        }

        public void Dispose()
        {
            this.isStopped = true;
            this.expiredTimer?.Dispose();
            this.acceptEngine?.Stop();
            foreach (IConnection session in new List<IConnection>(this.sessions.Values))
            {
                this.CloseSession(session, DisconnectedType.NetworkInterrupted);
            }
        }
    }

    /// <summary>
    /// One accepted connection as the transport sees it.
    /// </summary>
    internal interface IConnection
    {
        ChannelStatus Status { get; set; }
        ClientType ClientType { get; set; }
        DateTime LastActiveTime { get; set; }
        IPEndPoint GetRemoteEndPoint();
        bool IsClosed();
        void Send(byte[] data);
        void Close();
    }

    /// <summary>
    /// Reads the binary frames: a header whose first byte is the protocol version, and the body the
    /// header announces.
    /// </summary>
    internal class SslServer : SerializationBase.IRequestSender
    {
        public SslServer GetMessageReader()
        {
            return this;
        }

        public byte GetExpectedMessageType()
        {
            return MessagePacket.ProtocolVersion;
        }

        /// <summary>
        /// The whole message at the start of the buffer, or null while it is incomplete. A header
        /// that can't be parsed is reported as a message with no body, so the caller sees its
        /// protocol byte and refuses it.
        /// </summary>
        public Message Read(byte[] buffer, int count, out int consumed)
        {
            consumed = 0;
            int headerLength = MessagePacket.HeaderLength;
            if (count < headerLength)
            {
                return null;
            }
            MessagePacket header = MessagePacket.Parse(buffer, 0);
            if (header == null || header.GetMessageType() != this.GetExpectedMessageType() || header.GetFlags() < 0)
            {
                MessagePacket invalid = header ?? new MessagePacket();
                invalid.SetMessageType(0);
                consumed = count;
                return new Message(invalid, null);
            }
            if (count - headerLength < header.GetFlags())
            {
                return null;
            }
            consumed = headerLength + header.GetFlags();
            return Message.Parse(buffer, 0);
        }
    }

    /// <summary>
    /// The addresses whose clients speak TLS.
    /// </summary>
    internal class IpFilter
    {
        private readonly HashSet<string> addresses = new HashSet<string>();

        public bool Contains(string ip)
        {
            lock (this.addresses)
            {
                return this.addresses.Contains(ip);
            }
        }

        public void Add(string ip)
        {
            lock (this.addresses)
            {
                this.addresses.Add(ip);
            }
        }
    }
}
