using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using ESBasic;
using ESBasic.Helpers;
using ESBasic.Loggers;
using HostServices;
using Messages;
using SecureSocketServer;
using SelneVex;
using SocketClient;

namespace Transport
{
    /// <summary>
    /// The client side of the transport: one connection to the server. Every complete message read
    /// from it goes to the session handler, and the handler's reply, if any, goes back. A message
    /// is written at once, or posted: put in a queue that one worker writes out in order; posted
    /// messages not yet written make the channel busy. A lost connection is reported and, with
    /// AutoReconnect, rebuilt until a logon on the new one is confirmed by Activate.
    /// </summary>
    internal abstract class ClientSettings : Monitoring.ConnectionStatusReporter, IDisposable
    {
        /// <summary>
        /// The pause between two attempts of a rebuild.
        /// </summary>
        private const int RebuildRetrySpanInMSecs = 1000;

        /// <summary>
        /// Settings of the reliable UDP engine of the P2P channels: a heartbeat every 5 seconds
        /// (50 ticks of 100 ms), sessions dropped after 30 seconds without an answer, a resend every
        /// 100 ms tick, so at most 300 resends in those 30 seconds.
        /// </summary>
        private const int UdpHeartbeatIntervalInMSecs = 5000;
        private const int UdpSessionTimeoutInSecs = 30;
        private const int UdpResendIntervalInMSecs = 100;
        private const int UdpMaxResendCount = UdpSessionTimeoutInSecs * 1000 / UdpResendIntervalInMSecs;

        private readonly object stateLocker = new object();
        private readonly Queue<Message> postQueue = new Queue<Message>();
        private bool posting;
        private AgileIPE serverAddress;
        private IAgileLogger logger = new EmptyAgileLogger();
        private EventSafeTrigger eventSafeTrigger = new EventSafeTrigger(new EmptyAgileLogger(), "ClientSettings");
        private LocalIdentity localIdentity;
        private ClusterServiceBase sessionHandler;
        private CbGeneric rebuildCompleted;
        private int maxMessageLength = 1024 * 1024;
        private int writeTimeout = -1;
        private volatile Connection connection;
        private bool activated;
        private bool rebuilding;
        private bool reconnectOnLoss = true;
        private bool shutdown = true;

        public event CbGeneric ConnectionInterrupted;
        public event CbGeneric ConnectionRebuildStart;

        public SelneVex.Engine.Tcp.Passive.Sock5ProxyInfo Sock5ProxyInfo { get; set; }
        public bool AutoReconnect { get; set; }
        public int SocketSendBuffSize { get; set; } = 8192;
        public int SocketReceiveBuffSize { get; set; } = 8192;
        public int UncompletedSendingCount4Busy { get; set; }

        /// <summary>
        /// Busy once as many posted messages wait as UncompletedSendingCount4Busy; zero never.
        /// </summary>
        public bool ChannelIsBusy
        {
            get { return this.UncompletedSendingCount4Busy > 0 && this.GetPendingCount() >= this.UncompletedSendingCount4Busy; }
        }

        /// <summary>
        /// The whole message at the start of the buffer, or null while it is incomplete.
        /// </summary>
        protected abstract Message ReadMessage(byte[] buffer, int count, out int consumed);

        /// <summary>
        /// The bytes a message is written as.
        /// </summary>
        protected virtual byte[] ToFrame(Message message)
        {
            return message.ToStream();
        }

        public void SetLogger(IAgileLogger value)
        {
            this.logger = value;
            this.eventSafeTrigger = new EventSafeTrigger(value, "ClientSettings");
        }

        public void SetServerAddress(AgileIPE address) { this.serverAddress = address; }
        public AgileIPE GetServerAddress() { return this.serverAddress; }
        public void SetLocalIdentity(LocalIdentity identity) { this.localIdentity = identity; }
        public void SetRoomConnector(ClusterServiceBase handler) { this.sessionHandler = handler; }
        public void SetMaxMessageLength(int maxLength) { this.maxMessageLength = maxLength; }
        public void SetWriteTimeout(int timeoutInMSecs) { this.writeTimeout = timeoutInMSecs; }
        public void SetRebuildCompletedCallback(CbGeneric callback) { this.rebuildCompleted = callback; }
        public int GetHeartbeatInterval() { return UdpHeartbeatIntervalInMSecs; }
        public int GetSessionTimeout() { return UdpSessionTimeoutInSecs; }
        public int GetResendInterval() { return UdpResendIntervalInMSecs; }
        public int GetMaxResendCount() { return UdpMaxResendCount; }

        public bool IsConnected()
        {
            return this.connection != null;
        }

        public int GetPendingCount()
        {
            lock (this.postQueue)
            {
                return this.postQueue.Count;
            }
        }

        /// <summary>
        /// Connects to the server; throws when it can't.
        /// </summary>
        public void Initialize()
        {
            this.shutdown = false;
            this.Connect();
        }

        /// <summary>
        /// The logon on the current connection succeeded: a rebuild in progress ends with it.
        /// </summary>
        public void Activate()
        {
            lock (this.stateLocker)
            {
                this.activated = true;
            }
        }

        /// <summary>
        /// Drops the connection as if it were lost; it is rebuilt only when reconnectNow is set and
        /// AutoReconnect is on.
        /// </summary>
        public void CloseConnection(bool reconnectNow)
        {
            Connection current;
            lock (this.stateLocker)
            {
                current = this.connection;
                this.reconnectOnLoss = reconnectNow;
            }
            if (current != null)
            {
                current.Session.Dispose();
            }
        }

        /// <summary>
        /// Closes the connection for good: nothing is reported and nothing rebuilt.
        /// </summary>
        public void Shutdown()
        {
            lock (this.stateLocker)
            {
                this.shutdown = true;
            }
            this.CloseCurrent();
            lock (this.postQueue)
            {
                this.postQueue.Clear();
            }
        }

        public void Dispose()
        {
            this.Shutdown();
        }

        /// <summary>
        /// False when there is no connection, or when the channel is busy and the action is
        /// Discard. A posted message counts as sent once it is queued.
        /// </summary>
        public bool SendMessage(Message message, bool post, ActionTypeOnChannelIsBusy actionType)
        {
            Connection current = this.connection;
            if (current == null)
            {
                return false;
            }
            if (actionType == ActionTypeOnChannelIsBusy.Discard && this.ChannelIsBusy)
            {
                return false;
            }
            if (!post)
            {
                // While posted messages are still being written, a direct one queues behind them
                // so that the connection keeps the order of the sends.
                lock (this.postQueue)
                {
                    post = this.posting;
                }
                if (!post)
                {
                    return this.Write(current, message);
                }
            }
            lock (this.postQueue)
            {
                this.postQueue.Enqueue(message);
                if (this.posting)
                {
                    return true;
                }
                this.posting = true;
            }
            ThreadPool.QueueUserWorkItem(state => this.WritePosted());
            return true;
        }

        private void WritePosted()
        {
            while (true)
            {
                Message message;
                lock (this.postQueue)
                {
                    if (this.postQueue.Count == 0)
                    {
                        this.posting = false;
                        return;
                    }
                    message = this.postQueue.Dequeue();
                }
                Connection current = this.connection;
                if (current != null)
                {
                    this.Write(current, message);
                }
            }
        }

        /// <summary>
        /// A connection that fails to write is closed, so its reader reports it lost.
        /// </summary>
        private bool Write(Connection current, Message message)
        {
            byte[] data = this.ToFrame(message);
            try
            {
                lock (current)
                {
                    current.Stream.Write(data, 0, data.Length);
                }
                return true;
            }
            catch (Exception ex)
            {
                if (!(ex is IOException || ex is ObjectDisposedException))
                {
                    throw;
                }
                current.Session.Dispose();
                return false;
            }
        }

        private void Connect()
        {
            TcpSession session = new TcpSession(this.serverAddress.IPAddress, this.serverAddress.Port);
            session.SendBufferSize = this.SocketSendBuffSize;
            session.ReceiveBufferSize = this.SocketReceiveBuffSize;
            NetworkStream stream = session.Connect();
            stream.WriteTimeout = this.writeTimeout;
            Connection current = new Connection(session, stream);
            lock (this.stateLocker)
            {
                this.connection = current;
                this.activated = false;
                this.reconnectOnLoss = true;
            }
            Thread reader = new Thread(() => this.Receive(current));
            reader.IsBackground = true;
            reader.Start();
        }

        private void CloseCurrent()
        {
            Connection current;
            lock (this.stateLocker)
            {
                current = this.connection;
                this.connection = null;
                this.activated = false;
            }
            if (current != null)
            {
                current.Session.Dispose();
            }
        }

        /// <summary>
        /// Reads the connection until it ends. The buffer grows up to the longest message allowed;
        /// a longer message, or one that can't be read, ends the connection.
        /// </summary>
        private void Receive(Connection current)
        {
            byte[] buffer = new byte[8192];
            int offset = 0;
            try
            {
                while (true)
                {
                    if (offset == buffer.Length)
                    {
                        if (buffer.Length >= this.maxMessageLength)
                        {
                            throw new InvalidDataException("A message longer than " + this.maxMessageLength + " bytes was received.");
                        }
                        Array.Resize(ref buffer, Math.Min(buffer.Length * 2, this.maxMessageLength));
                    }
                    int count = current.Stream.Read(buffer, offset, buffer.Length - offset);
                    if (count <= 0)
                    {
                        break;
                    }
                    offset += count;
                    int consumed;
                    Message message = this.ReadMessage(buffer, offset, out consumed);
                    while (message != null)
                    {
                        Buffer.BlockCopy(buffer, consumed, buffer, 0, offset - consumed);
                        offset -= consumed;
                        this.HandOver(message);
                        message = this.ReadMessage(buffer, offset, out consumed);
                    }
                }
            }
            catch (Exception ex)
            {
                if (!(ex is IOException || ex is ObjectDisposedException))
                {
                    this.logger.Log(ex, "ClientSettings.Receive", ErrorLevel.High);
                }
            }
            this.OnConnectionLost(current);
        }

        /// <summary>
        /// Gives a whole message to the session handler and sends its reply back: every message
        /// read from the server, and every one a P2P channel brings from a peer.
        /// </summary>
        public void HandOver(Message message)
        {
            Message reply = this.sessionHandler.ProcessMessage(message);
            if (reply != null)
            {
                this.SendMessage(reply, false, ActionTypeOnChannelIsBusy.Continue);
            }
        }

        /// <summary>
        /// Only the current connection is reported; one closed by Shutdown, or replaced, is not.
        /// </summary>
        private void OnConnectionLost(Connection lost)
        {
            bool rebuild;
            lock (this.stateLocker)
            {
                if (this.connection != lost)
                {
                    return;
                }
                this.connection = null;
                this.activated = false;
                rebuild = this.AutoReconnect && this.reconnectOnLoss && !this.rebuilding && !this.shutdown;
                if (rebuild)
                {
                    this.rebuilding = true;
                }
            }
            lost.Session.Dispose();
            this.eventSafeTrigger.Action("ConnectionInterrupted", this.ConnectionInterrupted);
            if (rebuild)
            {
                this.Rebuild();
            }
        }

        /// <summary>
        /// Connects again and again until a new connection's logon is confirmed, the transport is
        /// shut down or AutoReconnect is turned off. The rebuild-completed callback runs after each
        /// new connection; a connection it doesn't activate is dropped and the next one tried.
        /// </summary>
        private void Rebuild()
        {
            this.eventSafeTrigger.Action("ConnectionRebuildStart", this.ConnectionRebuildStart);
            while (true)
            {
                lock (this.stateLocker)
                {
                    if (this.shutdown || !this.AutoReconnect || (this.activated && this.connection != null))
                    {
                        this.rebuilding = false;
                        return;
                    }
                }
                this.CloseCurrent();
                try
                {
                    this.Connect();
                }
                catch (Exception ex)
                {
                    this.logger.Log(ex, "ClientSettings.Rebuild", ErrorLevel.Standard);
                    Thread.Sleep(RebuildRetrySpanInMSecs);
                    continue;
                }
                this.eventSafeTrigger.Action("RebuildCompleted", this.rebuildCompleted);
                if (!this.activated)
                {
                    Thread.Sleep(RebuildRetrySpanInMSecs);
                }
            }
        }

        private class Connection
        {
            public Connection(IDisposable session, NetworkStream stream)
            {
                this.Session = session;
                this.Stream = stream;
            }

            /// <summary>
            /// Disposing it closes the connection.
            /// </summary>
            public readonly IDisposable Session;
            public readonly NetworkStream Stream;
        }
    }

    /// <summary>
    /// The client transport of the binary channel: frames of a MessagePacket header and the body
    /// it announces, read as the server's binary transport reads them. A header of another
    /// protocol ends the connection.
    /// </summary>
    internal class FallbackConnectionInfo : ClientSettings
    {
        private readonly SslServer reader = new SslServer();

        protected override Message ReadMessage(byte[] buffer, int count, out int consumed)
        {
            Message message = this.reader.Read(buffer, count, out consumed);
            if (message != null && message.GetHeader().GetMessageType() != this.reader.GetExpectedMessageType())
            {
                throw new InvalidDataException("A header of another protocol was received.");
            }
            return message;
        }
    }
}
