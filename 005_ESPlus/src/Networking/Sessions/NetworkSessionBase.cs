/*
 * Implements the shared UDP server side of a session. Configuration setters are applied first,
 * then StartSocket tunes the socket, records its actual port and address, and picks either a
 * reliable session manager or the raw channel as the transport. Incoming datagrams go through the
 * parser: valid messages raise MessageReceived and pass to the codec, whose reply, if any, is
 * posted back to the sender, while invalid ones are logged and reported. Outgoing messages are
 * checked against maxMessageSize before Send or Post. Dispose marks the instance disposed, closes
 * the transport and then notifies the registered dispose handlers.
 */
using System;
using System.Threading.Tasks;
using System.Net;
using System.Net.Sockets;
using ESBasic;
using ESBasic.Helpers;
using ESBasic.Loggers;
using SelneVex.Core;
using P2P;
using Codecs;
using ParseResults;
using Parsing;
using UdpTransport;
using Servers;
using MessageModels;
using ConnectionSettings;
using Connections;
using Channels;
using Components;
using Senders;
using App.ReliableUdp.Sessions;

namespace Networking.Sessions
{
    /// <summary>
    /// Subclasses supply the channel through CreateConfig. Buffer sizes, connection mode, socket
    /// handler, max message size and server ID must be set before Initialize or StartSocket,
    /// because StartSocket reads those fields only once.
    /// </summary>
    internal abstract class NetworkSessionBase : ComponentBase, IServer, IDisposable
    {
        /// <summary>
        /// When true, StartSocket keeps the address given to SetLocalAddress instead of overwriting
        /// it with the socket's own local address.
        /// </summary>
        protected bool localAddressFixed;
        private EventSafeTrigger eventSafeTrigger;
        /// <summary>
        /// Assigned only by StartSocket, to either the reliable session manager or the raw channel.
        /// </summary>
        protected UdpSocket Transport;
        /// <summary>
        /// Built by StartSocket from the connection mode, socket handler, max message size and
        /// server ID as they are at that moment; later setter calls do not rebuild it.
        /// </summary>
        private ParserBase parser;
        string serverID;
        public string ServerID
        {
            get
            {
                return serverID;
            }
        }
        public void SetServerID(string value)
        {
            serverID = value;
        }
        DateTime createdTime;
        public SelneVex.Core.ProtocolType GetProtocol()
        {
            return SelneVex.Core.ProtocolType.UDP;
        }
        public DateTime GetCreatedTime()
        {
            return createdTime;
        }
        /// <summary>
        /// StartSocket overwrites this with the port the channel reports, so a value set through
        /// SetPort before start is replaced.
        /// </summary>
        protected int ListenPort;
        public int Port
        {
            get
            {
                return ListenPort;
            }
        }
        public void SetPort(int value)
        {
            ListenPort = value;
        }
        string localAddress;
        public string GetLocalAddress()
        {
            return localAddress;
        }
        public void SetLocalAddress(string value)
        {
            localAddress = value;
        }
        protected MessageCodec MessageCodec;
        public MessageCodec GetMessageCodec()
        {
            return MessageCodec;
        }
        public void SetMessageCodec(MessageCodec value)
        {
            MessageCodec = value;
        }
        public void AssignMessageCodec(MessageCodec value)
        {
            MessageCodec = value;
        }
        protected IAgileLogger Logger;
        public IAgileLogger GetLogger()
        {
            return Logger;
        }
        public void SetLogger(IAgileLogger logger)
        {
            if (logger != null)
            {
                Logger = logger;
                // Keeps the event trigger's logger in step with the session's; a null logger is
                // ignored and the previous one stays.
                eventSafeTrigger.AgileLogger = logger;
            }
        }
        ConnectionMode connectionMode;
        public ConnectionMode GetSocketSettings()
        {
            return connectionMode;
        }
        public void SetSocketSettings(ConnectionMode value)
        {
            connectionMode = value;
        }
        ConnectionInfo socketHandler;
        public void SetSocketHandler(ConnectionInfo value)
        {
            socketHandler = value;
        }
        public ConnectionInfo GetSocketHandler()
        {
            return socketHandler;
        }
        public int SocketSendBuffSize
        {
            get
            {
                return socketSendBuffSize;
            }
            set
            {
                socketSendBuffSize = value;
            }
        }
        int socketSendBuffSize;
        public int GetReceiveBufferSize()
        {
            return receiveBufferSize;
        }
        public void SetReceiveBufferSize(int value)
        {
            receiveBufferSize = value;
        }
        public int GetMaxMessageSize()
        {
            return maxMessageSize;
        }
        public void SetMaxMessageSize(int value)
        {
            maxMessageSize = value;
        }
        int receiveBufferSize;
        int maxMessageSize;
        /// <summary>
        /// The as-cast yields null when the transport does not implement IUdpSender, or when
        /// StartSocket has not yet assigned one.
        /// </summary>
        public IUdpSender GetSocketTransport()
        {
            return Transport as IUdpSender;
        }
        /// <summary>
        /// Holds the reliable flag passed to StartSocket, which decides which kind of transport is
        /// built.
        /// </summary>
        bool isStarted;
        public bool GetIsStarted()
        {
            return isStarted;
        }
        bool isDisposed;
        public bool GetIsDisposed()
        {
            return isDisposed;
        }
        public int UncompletedSendingCount4Busy
        {
            get
            {
                return uncompletedSendingCount4Busy;
            }
            set
            {
                uncompletedSendingCount4Busy = value;
            }
        }
        int uncompletedSendingCount4Busy;
        /// <summary>
        /// 创建服务端UDP套接字
        /// </summary>
        protected abstract UdpChannel CreateConfig();
        public event CbGeneric<Message> MessageReceived;
        public event CbGeneric<IPEndPoint, Message> MessageSent;
        public event CbGeneric<IPEndPoint, MessageInvalidType> InvalidMessageReceived;
        private CbGeneric<IServer> disposedCallback;
        public void AddDisposedHandler(CbGeneric<IServer> handler)
        {
            disposedCallback += handler;
        }
        public void RemoveDisposedHandler(CbGeneric<IServer> handler)
        {
            disposedCallback -= handler;
        }
        /// <summary>
        /// Starts the unreliable path, with no lifecycle and an empty password.
        /// </summary>
        public virtual void Initialize()
        {
            this.StartSocket(this.CreateConfig(), false, null, "");
        }
        public void StartSocket(UdpChannel ioSocket, bool reliable, IP2PSessionLifecycle lifecycle, string password)
        {
            // Stored first because the branch below reads it to choose the transport.
            isStarted = reliable;
            ioSocket.SetLogger(Logger);
            ioSocket.AddErrorOccurred(new CbGeneric<Exception>(OnSocketError));
            // Both buffer sizes are applied here once, so they must be set beforehand.
            ioSocket.SetSocketOptionInt(SocketOptionLevel.Socket, SocketOptionName.SendBuffer, socketSendBuffSize);
            ioSocket.SetSocketOptionInt(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, receiveBufferSize);
            // The control code is built by ORing three values and is sent with a one-byte buffer
            // holding false.
            uint ioctlIn = 2147483648u;
            uint ioctlVendor = 402653184u;
            uint udpConnReset = ioctlIn | ioctlVendor | (uint)12;
            ioSocket.IOControlWithCode((int)udpConnReset, new byte[] { Convert.ToByte(false) }, null);
            // Port and address come from the socket itself, so they reflect where it is actually
            // bound.
            ListenPort = ioSocket.GetLocalPort();
            if (!localAddressFixed)
            {
                localAddress = ioSocket.GetLocalAddress().ToString();
            }
            if (isStarted)
            {
                // The reliable manager wraps the channel and receives maxMessageSize, the logger,
                // the lifecycle and the password. The raw channel is initialized only on the
                // unreliable path.
                Transport = new ReliableUdpSessionManager(ioSocket, maxMessageSize, Logger, lifecycle, password);
            }
            else
            {
                ioSocket.Initialize();
                Transport = ioSocket;
            }
            // The parser is created before the data handler is attached, so any datagram that
            // reaches OnDataReceived finds the parser already set.
            parser = Parsing.Factories.ParserFactory.CreateParser(connectionMode, socketHandler, maxMessageSize, serverID);
            Transport.AddDataReceived(new CbGeneric<IPEndPoint, byte[]>(OnDataReceived));
        }
        void OnSocketError(Exception ex)
        {
            // Errors reported once isDisposed is set are dropped without logging.
            if (!isDisposed)
            {
                Logger.Log(ex, "", ErrorLevel.High);
            }
        }
        private void OnDataReceived(IPEndPoint endpoint, byte[] data)
        {
            try
            {
                // The result carries the source endpoint, plus either the parsed message or the
                // reason it is invalid.
                ParseResult result = parser.Parse(endpoint, data);
                if (result != null && result.IsValid())
                {
                    // The endpoint from the parse result, not the raw argument, becomes the target
                    // for any reply.
                    this.RaiseMessageReceived(result.Endpoint(), result.GetMessage());
                    return;
                }
                Logger.Log("NetworkSessionBase", string.Format("收到来自{0}:{1}的无效消息，已抛弃!", result.Endpoint(), result.InvalidType()), "", ErrorLevel.Standard);
                // Invalid input is both logged and raised to InvalidMessageReceived with the
                // endpoint and the reason.
                eventSafeTrigger.Action("OughtConfirmInvalidMessageReceived", InvalidMessageReceived, result.Endpoint(), result.InvalidType());
            }
            catch (Exception ex)
            {
                // Any failure in parsing or in the handlers is logged here, so it does not escape
                // the receive callback.
                Logger.Log(ex, "", ErrorLevel.High);
            }
        }
        protected void RaiseMessageReceived(IPEndPoint ipEP, Message message)
        {
            try
            {
                // Subscribers see the message before the codec handles it; a non-null reply is
                // posted to ipEP and then reported through MessageSent.
                eventSafeTrigger.Action("OughtMessageReceivedToDo", MessageReceived, message);
                Message response = MessageCodec.HandleMessage(message);
                if (response != null)
                {
                    Transport.Post(response.ToStream(), ipEP);
                    eventSafeTrigger.Action("OughtMessageSendtoDo", MessageSent, ipEP, response);
                }
            }
            catch (Exception exception)
            {
                Logger.Log(exception, "", ErrorLevel.High);
            }
        }
        /// <summary>
        /// A null message is silently ignored. A stream longer than maxMessageSize throws before
        /// anything is sent: with maxMessageSize 1024, a 1025-byte stream is rejected while a
        /// 1024-byte one goes through.
        /// </summary>
        public void SendMessage(Message message, IPEndPoint endpoint)
        {
            if (message == null)
            {
                return;
            }
            byte[] stream = message.ToStream();
            if (stream.Length > maxMessageSize)
            {
                throw new Exception(string.Format("Head为{0}的消息流太大！", message.Header.MessageType));
            }
            Transport.Send(stream, endpoint);
            eventSafeTrigger.Action("OughtMessageSendtoDo", MessageSent, endpoint, message);
        }
        /// <summary>
        /// Applies the same null and size checks as SendMessage but hands the bytes to
        /// Transport.Post instead of Send; MessageSent is raised right after the call returns.
        /// </summary>
        public void PostMessage(Message message, IPEndPoint endpoint)
        {
            byte[] stream;
            bool tooLarge;
            if (message == null)
            {
                return;
            }
            stream = message.ToStream();
            tooLarge = stream.Length > maxMessageSize;
            if (tooLarge)
            {
                throw new Exception(string.Format("Head为{0}的消息流太大！", message.Header.MessageType));
            }
            Transport.Post(stream, endpoint);
            eventSafeTrigger.Action("OughtMessageSendtoDo", MessageSent, endpoint, message);
        }

        /// <summary>
        /// 关闭通信资源
        /// </summary>
        public void Dispose()
        {
            // Set before the transport closes, so socket errors raised during closing are not
            // logged.
            isDisposed = true;
            Transport.Dispose();
            if (disposedCallback != null)
            {
                // Handlers run after the transport is closed and receive this session as their
                // argument.
                disposedCallback(this);
            }
        }
        public void DisposeInBackground()
        {
            // Runs Dispose on a thread-pool task and returns at once, so any exception from
            // Dispose stays inside that task.
            Task.Run(new Action(this.Dispose));
        }
    }
}
