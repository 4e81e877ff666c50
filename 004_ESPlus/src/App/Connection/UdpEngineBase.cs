using System;
using System.Net;
using Messages;
using UdpTransport;

namespace App.Connection
{
    /// <summary>
    /// The UDP engine under DefaultBufferPool: holds the socket handed to it, sends messages through
    /// the channel that CreateChannel makes and keeps the host's settings.
    /// </summary>
    internal abstract class UdpEngineBase
    {
        private UdpChannel sharedSocket;
        private UdpChannel channel;
        private Channels.ChannelInfo connectionInfo;
        private UdpSessions.ReliableUdpManagerBase serverStatus;
        /// <summary>
        /// What messages go out through: the reliable session manager when there is one, else the channel.
        /// </summary>
        private UdpSending.UdpSocket sender;
        private string serverID;
        private ESBasic.Loggers.IAgileLogger logger = new ESBasic.Loggers.EmptyAgileLogger();
        private int heartbeatInterval = 5000;
        private int sessionTimeout = 30;
        private int resendInterval = 100;
        private int maxResendCount;

        public int SocketReceiveBuffSize { get; set; }

        public int SocketSendBuffSize { get; set; }

        /// <summary>
        /// In ms.
        /// </summary>
        public void SetHeartbeatInterval(int heartbeatInterval)
        {
            this.heartbeatInterval = heartbeatInterval;
        }

        /// <summary>
        /// In seconds without any packet from the peer.
        /// </summary>
        public void SetSessionTimeout(int sessionTimeout)
        {
            this.sessionTimeout = sessionTimeout;
        }

        public void SetLogger(ESBasic.Loggers.IAgileLogger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// In ms.
        /// </summary>
        public void SetResendInterval(int resendInterval)
        {
            this.resendInterval = resendInterval;
        }

        public void SetMaxResendCount(int maxResendCount)
        {
            this.maxResendCount = maxResendCount;
        }

        public int GetMaxResendCount()
        {
            return this.maxResendCount;
        }

        public void SetLocalPort(int port)
        {
            this.EndPoint = new IPEndPoint(this.EndPoint.Address, port);
        }

        /// <summary>
        /// The local endpoint a channel of its own binds to; port 0 lets the system pick one.
        /// </summary>
        public IPEndPoint EndPoint { get; set; } = new IPEndPoint(IPAddress.Any, 0);

        public string ServerID
        {
            get { return this.serverID; }
        }

        public void SetServerID(string serverID)
        {
            this.serverID = serverID;
        }

        public UdpChannel GetSharedSocket()
        {
            return this.sharedSocket;
        }

        protected abstract UdpChannel CreateChannel();

        /// <summary>
        /// sharedSocket may be null; then the channel opens its own socket on EndPoint.
        /// </summary>
        public void Initialize(UdpChannel sharedSocket)
        {
            this.sharedSocket = sharedSocket;
            this.channel = this.CreateChannel();
            this.sender = this.channel;
            this.channel.Initialize();
        }

        /// <summary>
        /// As Initialize(sharedSocket); with reliable the messages go through a reliable UDP
        /// session manager on the channel, which GetServerStatus then returns. feedbackSender relays
        /// what the sessions send through the server; localIdentity names this side to peers.
        /// </summary>
        public void Initialize(UdpChannel sharedSocket, bool reliable, global::ReliableUdp.IFeedbackSender feedbackSender, string localIdentity)
        {
            this.sharedSocket = sharedSocket;
            this.channel = this.CreateChannel();
            if (this.SocketReceiveBuffSize > 0)
            {
                this.channel.SetSocketOptionInt(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.ReceiveBuffer, this.SocketReceiveBuffSize);
            }
            if (this.SocketSendBuffSize > 0)
            {
                this.channel.SetSocketOptionInt(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.SendBuffer, this.SocketSendBuffSize);
            }
            this.sender = this.channel;
            if (reliable)
            {
                ReliableUdpSessions.ReliableUdpSessionManager manager = new ReliableUdpSessions.ReliableUdpSessionManager(this.channel, feedbackSender, localIdentity, this.logger, this.resendInterval, this.heartbeatInterval, this.sessionTimeout);
                manager.Initialize();
                this.serverStatus = manager;
                this.sender = manager;
            }
            this.channel.Initialize();
        }

        public Channels.ChannelInfo GetConnectionInfo()
        {
            return this.connectionInfo;
        }

        public void SetConnectionInfo(Channels.ChannelInfo info)
        {
            this.connectionInfo = info;
        }

        public bool CheckReady()
        {
            return this.channel != null;
        }

        /// <summary>
        /// The reliable UDP session manager; null while none is attached.
        /// </summary>
        public UdpSessions.ReliableUdpManagerBase GetServerStatus()
        {
            return this.serverStatus;
        }

        /// <summary>
        /// Blocks until the datagram is handed to the socket.
        /// </summary>
        public void SendMessage(Message message, IPEndPoint opponent)
        {
            this.sender.Send(message.ToStream(), opponent);
        }

        /// <summary>
        /// Queues the datagram and returns at once.
        /// </summary>
        public void SendObjectDirect(Message message, IPEndPoint opponent)
        {
            this.sender.Post(message.ToStream(), opponent);
        }

        public void Dispose()
        {
            if (this.sender != null && this.sender != this.channel)
            {
                this.sender.Dispose();
            }
            if (this.channel != null)
            {
                this.channel.Dispose();
            }
        }
    }
}
