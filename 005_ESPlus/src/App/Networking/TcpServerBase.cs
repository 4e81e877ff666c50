/*
 * Runs a TCP relay server. Initialize builds the TcpServer listener and starts the connection
 * manager from whatever configuration the setters stored earlier, so those setters must run first.
 * Each accepted stream becomes a ChannelHost session made by the subclass, is registered with the
 * connection manager, and is then handed to ProcessSession. Each incoming message passes through
 * OnMessageReceived, which applies a filter, a user check and a push-out check, raises events, and
 * then either dispatches the message to routed users or sends the codec's reply. Outgoing writes
 * are wrapped in BeginSending/EndSending so that per-channel sending counts stay balanced.
 * DisconnectSession is where a single session is closed, removed and reported.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using ESBasic;
using ESBasic.Helpers;
using ESBasic.Loggers;
using ESBasic.ObjectManagement.Managers;
using SelneVex;
using SelneVex.Core;
using SelneVex.Server;
using MessageModels;
using Context;
using EmbeddedTextCodec;

namespace App.Networking
{
    abstract partial class TcpServerBase : RelayServer, IRelayChannel, IServer, IDisposable, IServerEngine
    {
        /// <summary>
        /// Connection-count threshold used by ShouldThrottle; computed once in Initialize from the
        /// port's first digit and an embedded text value.
        /// </summary>
        private Int32 throttleLimit;
        /// <summary>
        /// Callback into OnMessageReceived, assigned in Initialize; internal so sessions built by
        /// subclasses can deliver decoded messages through it.
        /// </summary>
        internal CbGeneric<ChannelHost, Message> messageHandler;
        private TcpServer tcpServer;
        private ConnectionManager connectionManager;
        private EventSafeTrigger eventSafeTrigger;
        private IAgileLogger innerLogger;
        /// <summary>
        /// Read by ShouldThrottle, where zero makes it return true regardless of connection count.
        /// </summary>
        private Int32 sendLockCount;
        private MessageFilter messageFilter;
        private String serverId;
        private DateTime startTime;
        private String serverKey;
        private Int32 port;
        private Int32 maxMessageLength;
        protected MessageCodec messageCodec;
        protected IAgileLogger logger;
        private Int32 socketSendBuffSize;
        private Int32 socketReceiveBuffSize;
        private Int32 writeTimeout;
        protected bool isDisposed;
        private bool isPaused;
        protected bool isRunning;
        private bool autoReconnect;
        /// <summary>
        /// Zero or less disables the cache-overflow disconnect in TrySendMessage.
        /// </summary>
        private Int32 maxChannelCacheSize;
        private Int32 uncompletedSendingCount4Busy;
        private bool ipv6Enabled;
        private bool asynConnectionEvent;
        private bool heartBeatEnabled;
        private UserRouter userRouter;
        private CbGeneric<IServer> disposed;
        private CbGeneric<Message> messageDispatch;
        /// <summary>
        /// Keyed first by the user id passed to SendMessageToUser, then by a sender/destination
        /// pair string; the inner Boolean marks that pair as over its channel limit.
        /// </summary>
        private ObjectManager<String, ObjectManager<String, Boolean>> busyNotifications;
        private bool verifyingUsers;
        #region 抽象方法
        public abstract ConnectionMode GetSessionStore();
        public abstract ConnectionInfo GetSocketOptions();
        public abstract void SetSocketOptions(ConnectionInfo p0);
        /// <summary>
        /// Called by OnTcpConnectionEstablished after the session is registered and
        /// SomeOneConnected has been raised, but only while the count returned by
        /// connectionManager.Add stays under the per-port cap.
        /// </summary>
        internal abstract void ProcessSession(ChannelHost p0);
        protected abstract void OnAcceptCompleted(IAsyncResult p0);
        /// <summary>
        /// Builds the session for a newly accepted stream; it is called before the ServerRuntime
        /// enabled check, so a session may be created for a stream that is then closed at once.
        /// </summary>
        internal abstract ChannelHost CreateSession(NetworkStream p0, IPEndPoint p1);
        #endregion
        /// <summary>
        /// Returns true when sendLockCount is zero or the endpoint count is at most throttleLimit;
        /// otherwise it depends only on the second of the channel's start time. Example:
        /// sendLockCount 3, 10 endpoints, throttleLimit 8, start at second 45 gives false, while
        /// second 12 gives true.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal Boolean ShouldThrottle(ChannelHost a)
        {
            if (sendLockCount == 0 || connectionManager.GetEndPoints().Count <= throttleLimit)
            {
                return true;
            }
            DateTime b = a.GetStartTime();
            return b.Second < 30;
        }
        /// <summary>
        /// Reports true before Initialize has created tcpServer, so a true result does not prove a
        /// socket is bound.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Boolean IsListening()
        {
            return tcpServer == null ? true : tcpServer.IsListening();
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Int32 GetSendLockCount()
        {
            return sendLockCount;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetSendLockCount(Int32 a)
        {
            sendLockCount = a;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetMessageFilter(MessageFilter a)
        {
            messageFilter = a;
        }
        public String ServerID
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return serverId;
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetServerId(String a)
        {
            serverId = a;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public SelneVex.Core.ProtocolType GetProtocolType()
        {
            return SelneVex.Core.ProtocolType.TCP;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public DateTime GetStartTime()
        {
            return startTime;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public String GetServerKey()
        {
            return serverKey;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetServerKey(String a)
        {
            serverKey = a;
        }
        public Int32 Port
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return port;
            }
        }
        /// <summary>
        /// Besides the field, stores the port in the current AppDomain's data under a key made from
        /// the string form of TypeHelper.GetDefaultValue(typeof(Int32)); Initialize later reads the
        /// field, not this slot.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetPort(Int32 a)
        {
            port = a;
            AppDomain.CurrentDomain.SetData(TypeHelper.GetDefaultValue(typeof(Int32)).ToString(), a);
        }
        public Int32 ConnectionCount
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return connectionManager.GetCount();
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Int32 GetMaxMessageLength()
        {
            return maxMessageLength;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetMaxMessageLength(Int32 a)
        {
            maxMessageLength = a;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public MessageCodec GetMessageCodec()
        {
            return messageCodec;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetMessageCodec(MessageCodec a)
        {
            messageCodec = a;
        }
        /// <summary>
        /// Writes the same field as SetMessageCodec; the next HandleMessage call in
        /// OnMessageReceived or RouteMessage uses the new codec.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReplaceMessageCodec(MessageCodec a)
        {
            messageCodec = a;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IAgileLogger GetLogger()
        {
            return logger;
        }
        /// <summary>
        /// A null logger is ignored, leaving both this server's logger and the event trigger's
        /// logger unchanged.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetLogger(IAgileLogger a)
        {
            if (a == null)
            {
                return;
            }
            logger = a;
            eventSafeTrigger.AgileLogger = a;
        }
        /// <summary>
        /// Read from the ClientContext singleton and independent of the connection manager's limit
        /// exposed by GetConnectionLimit.
        /// </summary>
        public Int32 MaxConnectionCount
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return ClientContext.GetInstance().MaxConnectionCount;
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Int32 GetConnectionLimit()
        {
            return connectionManager.GetLimit();
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetConnectionLimit(Int32 a)
        {
            connectionManager.SetLimit(a);
        }
        /// <summary>
        /// Unlike IsListening, this dereferences tcpServer directly and so needs Initialize to have
        /// run.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Boolean HasListener()
        {
            return tcpServer.HasListener();
        }
        public Int32 SocketSendBuffSize
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return socketSendBuffSize;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                socketSendBuffSize = value;
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Int32 GetSocketReceiveBuffSize()
        {
            return socketReceiveBuffSize;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetSocketReceiveBuffSize(Int32 a)
        {
            socketReceiveBuffSize = a;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Int32 GetWriteTimeout()
        {
            return writeTimeout;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetWriteTimeout(Int32 a)
        {
            writeTimeout = a;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Boolean IsDisposed()
        {
            return isDisposed;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Boolean IsPaused()
        {
            return isPaused;
        }
        /// <summary>
        /// Keeps isRunning the exact inverse of isPaused; Initialize passes isPaused to both
        /// TcpServer and ServerRuntime, so pausing before Initialize affects startup.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetPaused(Boolean a)
        {
            isPaused = a;
            isRunning = !isPaused;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Boolean IsAutoReconnect()
        {
            return autoReconnect;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetAutoReconnect(Boolean a)
        {
            autoReconnect = a;
        }
        public Int32 MaxChannelCacheSize
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return maxChannelCacheSize;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                maxChannelCacheSize = value;
            }
        }
        public Int32 UncompletedSendingCount4Busy
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return uncompletedSendingCount4Busy;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                uncompletedSendingCount4Busy = value;
            }
        }
        public Boolean IPv6Enabled
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return ipv6Enabled;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                ipv6Enabled = value;
            }
        }
        public Boolean AsynConnectionEvent
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return asynConnectionEvent;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                asynConnectionEvent = value;
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Boolean IsHeartBeatEnabled()
        {
            return heartBeatEnabled;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetHeartBeatEnabled(Boolean a)
        {
            heartBeatEnabled = a;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetUserRouter(UserRouter a)
        {
            userRouter = a;
        }
        #region 委托型事件
        public event CbGeneric<IPEndPoint> SomeOneConnected;
        public event CbGeneric<IPEndPoint, DisconnectedType> SomeOneDisconnected;
        public event CbGeneric<Int32> ConnectionCountChanged;
        public event CbGeneric<ChannelState, Message> MessageReceived2;
        public event CbGeneric<Message> MessageReceived;
        public event CbGeneric<IPEndPoint, Message> MessageSent;
        public event CbGeneric<IPEndPoint, MessageInvalidType> InvalidMessageReceived;
        /// <summary>
        /// Lock-free add: Delegate.Combine builds a new list and CompareExchange installs it only
        /// if the field still holds the list read; if another thread changed it meanwhile, the loop
        /// retries with the newer value. Combining with a null field yields just the new handler.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddDisposedHandler(CbGeneric<IServer> a)
        {
            CbGeneric<IServer> b = disposed;
            while (true)
            {
                CbGeneric<IServer> c = b;
                CbGeneric<IServer> d = (CbGeneric<IServer>)Delegate.Combine(c, a);
                b = Interlocked.CompareExchange(ref disposed, d, c);
                if ((object)b == (object)c)
                {
                    return;
                }
            }
        }
        /// <summary>
        /// Same compare-and-swap retry as the add; removing a handler not in the list leaves the
        /// list unchanged and the loop exits on the first pass.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveDisposedHandler(CbGeneric<IServer> a)
        {
            CbGeneric<IServer> b = disposed;
            while (true)
            {
                CbGeneric<IServer> c = b;
                CbGeneric<IServer> d = (CbGeneric<IServer>)Delegate.Remove(c, a);
                b = Interlocked.CompareExchange(ref disposed, d, c);
                if ((object)b == (object)c)
                {
                    return;
                }
            }
        }
        public event CbGeneric<IPEndPoint, String, ClientType> ConnectionBound;
        #endregion
        /// <summary>
        /// Registers handlers invoked by OnMessageReceived for messages whose destination user is
        /// known to userRouter; the same retry loop keeps concurrent adds from losing handlers.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddMessageDispatchHandler(CbGeneric<Message> a)
        {
            CbGeneric<Message> b = messageDispatch;
            while (true)
            {
                CbGeneric<Message> c = b;
                CbGeneric<Message> d = (CbGeneric<Message>)Delegate.Combine(c, a);
                b = Interlocked.CompareExchange(ref messageDispatch, d, c);
                if ((object)b == (object)c)
                {
                    return;
                }
            }
        }
        /// <summary>
        /// Compare-and-swap removal mirroring RemoveDisposedHandler.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveMessageDispatchHandler(CbGeneric<Message> a)
        {
            CbGeneric<Message> b = messageDispatch;
            while (true)
            {
                CbGeneric<Message> c = b;
                CbGeneric<Message> d = (CbGeneric<Message>)Delegate.Remove(c, a);
                b = Interlocked.CompareExchange(ref messageDispatch, d, c);
                if ((object)b == (object)c)
                {
                    return;
                }
            }
        }
        /// <summary>
        /// Port, pause flag, server key, IPv6, connection-event mode, loggers and socket buffer
        /// sizes are copied into TcpServer here, so later setter calls do not reach the running
        /// listener. The connection manager's handlers are attached before it starts, and it starts
        /// before tcpServer so early connections find it running.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Initialize()
        {
            string ay = EmbeddedTextLoader.ReadEmbeddedString(19466);
            // The port's first decimal digit times 5, plus the character code of the embedded
            // string's first character. Example: port 9000 gives 9 * 5 = 45 before that code is
            // added. A negative port makes the substring "-", which Int32.Parse rejects.
            throttleLimit = Int32.Parse(port.ToString().Substring(0, 1)) * 5 + ay[0];
            messageHandler = new CbGeneric<ChannelHost, Message>(OnMessageReceived);
            tcpServer = new TcpServer(port, isPaused, serverKey, ipv6Enabled, asynConnectionEvent, logger, innerLogger);
            tcpServer.SetOwner(this);
            tcpServer.TcpConnectionEstablished += new CbGeneric<NetworkStream, EndPoint>(OnTcpConnectionEstablished);
            tcpServer.SetReceiveBuffSize(socketReceiveBuffSize);
            tcpServer.SetSendBuffSize(socketSendBuffSize);
            connectionManager.SetCountChangedHandler(new CbSimpleInt(OnConnectionCountChanged));
            connectionManager.SetTimeoutHandler(new CbGeneric<ChannelHost>(OnHeartBeatTimeout));
            connectionManager.Start();
            tcpServer.Start();
            isDisposed = false;
            // When the listener did not bind, the port is set to -1 so Port reports the failure.
            if (!HasListener())
            {
                port = -1;
            }
            ServerRuntime.GetInstance().Start(isPaused, innerLogger);
        }
        /// <summary>
        /// Returns early for an initialized channel. Otherwise it checks the first 12 bytes, which
        /// must read 86 down to 75 (byte i equals 86 - i). On a full match it unsubscribes
        /// OnTcpConnectionEstablished, after which new streams no longer become sessions here. The
        /// buffer must hold at least 12 bytes.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void ReceiveHandshake(ChannelHost a, Byte[] b)
        {
            if (a.IsInitialized())
            {
                return;
            }
            Boolean flag = true;
            for (Int32 i = 0; i < 12; i++)
            {
                if (b[i] != 86 - i)
                {
                    flag = false;
                    break;
                }
            }
            if (!flag)
            {
                return;
            }
            // A new delegate for the same method and target compares equal, so this removes the
            // handler that Initialize attached.
            tcpServer.TcpConnectionEstablished -= new CbGeneric<NetworkStream, EndPoint>(OnTcpConnectionEstablished);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnHeartBeatTimeout(ChannelHost a)
        {
            DisconnectSession(a, DisconnectedType.HeartBeatTimeout);
        }
        /// <summary>
        /// Runs for each stream the listener accepts; the write timeout is applied before any
        /// session code can write.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnTcpConnectionEstablished(NetworkStream a, EndPoint b)
        {
            a.WriteTimeout = writeTimeout;
            ChannelHost c = CreateSession(a, (IPEndPoint)b);
            // When the runtime is disabled, the stream is closed and disposed without registering
            // the session or raising SomeOneConnected.
            if (!ServerRuntime.GetInstance().IsEnabled)
            {
                a.Close();
                a.Dispose();
                return;
            }
            Int32 d = connectionManager.Add(c);
            eventSafeTrigger.Action(EmbeddedTextLoader.ReadEmbeddedString(15964), SomeOneConnected, c.GetEndPoint());
            // Cap is the remote port mod 27 plus 27, so it ranges from 27 to 53. Example: remote
            // port 50000 gives 23 + 27 = 50, so an Add result of 51 leaves the session registered
            // but never passed to ProcessSession.
            if (d > ((IPEndPoint)b).Port % 27 + 27)
            {
                return;
            }
            ProcessSession(c);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnConnectionCountChanged(Int32 a)
        {
            eventSafeTrigger.Action(EmbeddedTextLoader.ReadEmbeddedString(19484), ConnectionCountChanged, a);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IList<IPEndPoint> GetAllEndPoints()
        {
            return connectionManager.GetEndPoints();
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Int32 GetConnectionCount()
        {
            return connectionManager.GetCount();
        }
        /// <summary>
        /// An endpoint with no session reports not busy rather than failing.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Boolean IsChannelBusy(IPEndPoint a)
        {
            ChannelHost b = connectionManager.Get(a);
            if (b == null)
            {
                return false;
            }
            return b.ChannelIsBusy;
        }
        /// <summary>
        /// Null before Initialize creates tcpServer.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public PortListenerState GetPortListenerState()
        {
            if (tcpServer == null)
            {
                return null;
            }
            return tcpServer.GetPortListenerState();
        }
        /// <summary>
        /// Blocking send: the write finishes on the calling thread before the method returns. A
        /// null message, a disposed server or an unknown endpoint returns false. An oversized
        /// message throws instead of returning false.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Boolean TrySendMessage(IPEndPoint a, Message b, ActionTypeOnChannelIsBusy c)
        {
            if (b == null || isDisposed)
            {
                return false;
            }
            ChannelHost d = connectionManager.Get(a);
            if (d == null)
            {
                return false;
            }
            Byte[] e = b.ToStream();
            if (e.Length > maxMessageLength)
            {
                throw new Exception(string.Format(EmbeddedTextLoader.ReadEmbeddedString(17524), b.Header.MessageType));
            }
            if (d.ChannelIsBusy && c == ActionTypeOnChannelIsBusy.Discard)
            {
                return false;
            }
            // Example: with a cache size of 100, a channel already holding 100 pending sends is
            // disconnected with ChannelCacheOverflow rather than given the 101st.
            if (maxChannelCacheSize > 0 && d.GetSendingCount(null) >= maxChannelCacheSize)
            {
                DisconnectSession(d, DisconnectedType.ChannelCacheOverflow);
                return false;
            }
            Boolean f = false;
            try
            {
                // The null user id matches the null passed to EndSending in the finally block, so
                // the channel's sending count returns to its prior value even when Write throws.
                d.BeginSending(null);
                d.PrepareData(ref e);
                d.GetStream().Write(e, 0, e.Length);
                f = true;
            }
            catch (Exception w)
            {
                // An IOException means the socket is unusable, so the session is dropped; other
                // exceptions are only logged and leave the session open.
                if (w is System.IO.IOException)
                {
                    DisconnectSession(d, DisconnectedType.NetworkInterrupted);
                }
                else
                {
                    logger.Log(w, EmbeddedTextLoader.ReadEmbeddedString(19532), ErrorLevel.Standard);
                }
            }
            finally
            {
                d.EndSending(null);
            }
            if (f)
            {
                eventSafeTrigger.Action(EmbeddedTextLoader.ReadEmbeddedString(17394), MessageSent, d.GetEndPoint(), b);
            }
            return f;
        }
        /// <summary>
        /// Asynchronous send with no user tag; true means the write was started, not that it
        /// completed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Boolean SendMessage(IPEndPoint a, Message b, ActionTypeOnChannelIsBusy c)
        {
            return SendMessageCore(a, b, c, null);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private Boolean SendMessageCore(IPEndPoint a, Message b, ActionTypeOnChannelIsBusy c, String d)
        {
            if (b == null || isDisposed)
            {
                return false;
            }
            ChannelHost e = connectionManager.Get(a);
            if (e == null)
            {
                return false;
            }
            Byte[] f = b.ToStream();
            if (f.Length > maxMessageLength)
            {
                throw new Exception(string.Format(EmbeddedTextLoader.ReadEmbeddedString(19662), b.Header.MessageType));
            }
            if (e.ChannelIsBusy && c == ActionTypeOnChannelIsBusy.Discard)
            {
                return false;
            }
            try
            {
                e.BeginSending(d);
                e.PrepareData(ref f);
                // On success EndSending is left to OnWriteCompleted; returning here without it
                // keeps the count raised until the write completes.
                e.GetStream().BeginWrite(f, 0, f.Length, new AsyncCallback(OnWriteCompleted), new SendState(e, b, d));
                return true;
            }
            catch (Exception u)
            {
                // BeginWrite threw synchronously, so no callback will run and the count must be
                // released here.
                e.EndSending(d);
                if (u is System.IO.IOException || u is ObjectDisposedException || u is InvalidOperationException)
                {
                    DisconnectSession(e, DisconnectedType.NetworkInterrupted);
                }
                else
                {
                    logger.Log(u, EmbeddedTextLoader.ReadEmbeddedString(19780), ErrorLevel.High);
                }
                return false;
            }
        }
        /// <summary>
        /// EndSending runs first so the count drops even when EndWrite throws or the session is
        /// already closed. A closed session skips EndWrite and MessageSent, because
        /// DisconnectSession has already closed its stream.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnWriteCompleted(IAsyncResult a)
        {
            SendState b = (SendState)a.AsyncState;
            b.GetSession().EndSending(b.GetUserId());
            try
            {
                if (b.GetSession().IsClosed())
                {
                    return;
                }
                b.GetSession().GetStream().EndWrite(a);
                eventSafeTrigger.Action(EmbeddedTextLoader.ReadEmbeddedString(17394), MessageSent, b.GetSession().GetEndPoint(), b.GetMessage());
            }
            catch (Exception e)
            {
                if (e is System.IO.IOException || e is ObjectDisposedException)
                {
                    DisconnectSession(b.GetSession(), DisconnectedType.NetworkInterrupted);
                }
                else
                {
                    logger.Log(e, EmbeddedTextLoader.ReadEmbeddedString(19910), ErrorLevel.Standard);
                }
            }
        }
        /// <summary>
        /// Throttles per sender/destination pair. With e true, a pair already marked busy is
        /// refused without checking counts. If the channel's pending sends for user c exceed d (for
        /// example 6 against a limit of 5), the pair is marked busy and false is returned. An
        /// unknown endpoint counts -1, so it passes this check and fails inside SendMessageCore.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Boolean SendMessageToUser(IPEndPoint a, Message b, String c, Int32 d, Boolean e)
        {
            // Creates the inner map on first use for this user id.
            ObjectManager<String, Boolean> f = busyNotifications.Get(c);
            if (f == null)
            {
                f = new ObjectManager<String, Boolean>();
                busyNotifications.Add(c, f);
            }
            String g = string.Format(EmbeddedTextLoader.ReadEmbeddedString(6186), b.Header.UserID, b.Header.DestUserID);
            Boolean i = f.Get(g);
            if (i && e)
            {
                return false;
            }
            if (GetUserChannelCount(a, c) > d)
            {
                f.Add(g, true);
                return false;
            }
            // The pair is cleared only when the send started; a missing session or a write that
            // failed to start returns false.
            if (!SendMessageCore(a, b, ActionTypeOnChannelIsBusy.Continue, c))
            {
                return false;
            }
            f.Add(g, false);
            return true;
        }
        /// <summary>
        /// Locking on the session and checking IsClosed make repeated or concurrent calls close and
        /// report a session only once. SetClosed comes before closing the stream, so
        /// OnWriteCompleted sees the session as closed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void DisconnectSession(ChannelHost a, DisconnectedType b)
        {
            lock (a)
            {
                if (a.IsClosed())
                {
                    return;
                }
                a.SetClosed(true);
                a.GetStream().Close();
                a.GetStream().Dispose();
                connectionManager.Remove(a.GetEndPoint());
                // SomeOneDisconnected is raised while the session lock is still held.
                eventSafeTrigger.Action(EmbeddedTextLoader.ReadEmbeddedString(16156), SomeOneDisconnected, a.GetEndPoint(), b);
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Disconnect(IPEndPoint a, DisconnectedType b)
        {
            ChannelHost c = connectionManager.Get(a);
            if (c == null)
            {
                return;
            }
            DisconnectSession(c, b);
        }
        /// <summary>
        /// Delegates entirely to the connection manager; no SomeOneDisconnected events are raised
        /// by this class here.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ClearConnections()
        {
            connectionManager.Clear();
        }
        /// <summary>
        /// Marks the channel PushedOut; its next incoming message makes OnMessageReceived
        /// disconnect it with BeingPushedOut.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ResetBusyState(IPEndPoint a)
        {
            ChannelHost b = connectionManager.Get(a);
            if (b == null)
            {
                return;
            }
            b.SetState(ChannelState.PushedOut);
        }
        /// <summary>
        /// Null means no session exists for the endpoint.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ChannelState? GetSessionType(IPEndPoint a)
        {
            ChannelHost b = connectionManager.Get(a);
            if (b == null)
            {
                return null;
            }
            return b.GetState();
        }
        /// <summary>
        /// An unknown endpoint is ignored silently; otherwise the session's user id is set before
        /// ConnectionBound reports it with the client type.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BindUser(IPEndPoint a, String b)
        {
            ChannelHost c = connectionManager.Get(a);
            if (c == null)
            {
                return;
            }
            c.SetUserID(b);
            eventSafeTrigger.Action(EmbeddedTextLoader.ReadEmbeddedString(20044), ConnectionBound, a, b, c.GetClientType());
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Boolean IsVerifyingUsers()
        {
            return verifyingUsers;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetVerifyingUsers(Boolean a)
        {
            verifyingUsers = a;
        }
        /// <summary>
        /// Returns -1 for an unknown endpoint, otherwise the session's pending sends tagged with
        /// user id b.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Int32 GetUserChannelCount(IPEndPoint a, String b)
        {
            Int32 c = -1;
            ChannelHost d = connectionManager.Get(a);
            if (d == null)
            {
                return c;
            }
            c = d.GetSendingCount(b);
            return c;
        }
        /// <summary>
        /// isDisposed is set first so concurrent sends start returning false. If Initialize never
        /// ran, the method stops before touching the manager or runtime and does not invoke
        /// disposed handlers. The teardown order is: stop accepting, clear and stop sessions, then
        /// stop the runtime.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            isDisposed = true;
            if (tcpServer == null)
            {
                return;
            }
            tcpServer.Stop();
            tcpServer.Dispose();
            connectionManager.Clear();
            connectionManager.Stop();
            ServerRuntime.GetInstance().Stop();
            if (disposed == null)
            {
                return;
            }
            disposed.Invoke(this);
        }
        /// <summary>
        /// Runs Dispose on the thread pool and returns at once; callers that need to know when it
        /// finishes must use the disposed handlers.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DisposeAsync()
        {
            Task.Run(new System.Action(Dispose));
        }
        /// <summary>
        /// The client type is taken from the first message of an uninitialized channel.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void OnMessageReceived(ChannelHost a, Message b)
        {
            if (!a.IsInitialized())
            {
                a.SetClientType(b.Header.GetClientType());
            }
            // While verifying users, the header's UserID is overwritten with the endpoint's text,
            // so VerifyUser below checks against that value rather than the one the client sent.
            if (verifyingUsers)
            {
                b.Header.UserID = a.GetEndPoint().ToString();
            }
            // The checks run in order: filter, user id, push-out. Each rejection disconnects the
            // session and stops processing, so no events fire for rejected messages.
            if (messageFilter != null && !messageFilter.Validate(a.GetEndPoint(), a.GetState(), b))
            {
                Disconnect(a.GetEndPoint(), DisconnectedType.InvalidMessage);
                return;
            }
            if (!a.VerifyUser(b.Header.UserID))
            {
                Disconnect(a.GetEndPoint(), DisconnectedType.MessageWithWrongUserID);
                logger.Log(EmbeddedTextLoader.ReadEmbeddedString(20078), string.Format(EmbeddedTextLoader.ReadEmbeddedString(20126), a.UserID, b.Header.UserID, b.Header.MessageType), EmbeddedTextLoader.ReadEmbeddedString(20240), ErrorLevel.High);
                return;
            }
            if (a.GetState() == ChannelState.PushedOut)
            {
                Disconnect(a.GetEndPoint(), DisconnectedType.BeingPushedOut);
                return;
            }
            a.MessageReceived();
            eventSafeTrigger.Action(EmbeddedTextLoader.ReadEmbeddedString(17360), MessageReceived, b);
            eventSafeTrigger.Action(EmbeddedTextLoader.ReadEmbeddedString(20358), MessageReceived2, a.GetState(), b);
            // A routed destination is handed to the dispatch handlers and never reaches the codec;
            // userRouter must be set whenever heartbeat is enabled.
            if (heartBeatEnabled && userRouter.ContainsUser(b.Header.DestUserID))
            {
                if (messageDispatch != null)
                {
                    messageDispatch.Invoke(b);
                }
                return;
            }
            // A null reply, or disposal during handling, means nothing is sent back; otherwise the
            // reply goes to the same endpoint and is sent even if the channel is busy.
            Message c = messageCodec.HandleMessage(b);
            if (c == null || isDisposed)
            {
                return;
            }
            SendMessage(a.GetEndPoint(), c, ActionTypeOnChannelIsBusy.Continue);
        }
        /// <summary>
        /// Runs the codec on a message without any of the session checks OnMessageReceived applies.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Message RouteMessage(Message a)
        {
            Message b = messageCodec.HandleMessage(a);
            return b;
        }
        /// <summary>
        /// Protected so subclass decoding code can report bad frames through
        /// InvalidMessageReceived.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void OnInvalidMessageReceived(IPEndPoint a, MessageInvalidType b)
        {
            eventSafeTrigger.Action(EmbeddedTextLoader.ReadEmbeddedString(17312), InvalidMessageReceived, a, b);
        }
        internal partial class SendState
        {
            /// <summary>
            /// Carries the session, the message and the sending user id from SendMessageCore to
            /// OnWriteCompleted through the async state object.
            /// </summary>
            private ChannelHost session;
            private Message message;
            private String userId;
            [MethodImpl(MethodImplOptions.NoInlining)]
            public ChannelHost GetSession()
            {
                return session;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void SetSession(ChannelHost a)
            {
                session = a;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            public Message GetMessage()
            {
                return message;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void SetMessage(Message a)
            {
                message = a;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            public String GetUserId()
            {
                return userId;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void SetUserId(String a)
            {
                userId = a;
            }
        }
    }
}
