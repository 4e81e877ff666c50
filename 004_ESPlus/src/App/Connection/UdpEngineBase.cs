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
        private string serverID;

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
            this.channel.Send(message.ToStream(), opponent);
        }

        /// <summary>
        /// Queues the datagram and returns at once.
        /// </summary>
        public void SendObjectDirect(Message message, IPEndPoint opponent)
        {
            this.channel.Post(message.ToStream(), opponent);
        }

        public void Dispose()
        {
            if (this.channel != null)
            {
                this.channel.Dispose();
            }
        }
    }
}
