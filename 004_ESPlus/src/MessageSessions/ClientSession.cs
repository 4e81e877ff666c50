/*
 * Runs the receive side of a text-protocol connection session. CreateConnection wraps each
 * accepted NetworkStream in a ReceiveSource built from the message handler's contract and
 * start/end tokens, then in a TcpConnection. BeginReceive starts an asynchronous read, and
 * OnReceiveCompleted keeps re-arming it while it pulls each complete message from the connection
 * buffer, parses it with the shared MessageHandler and dispatches it. A message that fails to
 * parse, or a buffer that fills with no complete message, closes the session as invalid. The
 * handler must be set through SetOwner before connections are created or data arrives, because
 * both paths dereference it.
 */
using System;
using System.Text;
using System.Net.Sockets;
using ESBasic.Loggers;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using DelimitedReading;
using Handlers;
using TcpChannels;
using SecureSocketServer;
using SerializationBase;
using Messages;
using Security2;
using ResourceCipher;

namespace MessageSessions
{
    class ClientSession : ConnectionBase
    {
        /// <summary>
        /// Only SetOwner assigns this here, and one instance is shared by every connection this
        /// session creates.
        /// </summary>
        private MessageHandler messageHandler; //消息处理器。

        /// <summary>
        /// 获取通讯协议。
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override ChannelInfo GetReceiveMode() => ChannelInfo.Text;

        /// <summary>
        /// 获取消息处理器。
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override IRequestSender GetOwner() => this.messageHandler;

        /// <summary>
        /// 修改消息处理器。
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void SetOwner(IRequestSender client)
        {
            // Only a MessageHandler is accepted, because CreateConnection uses its contract and
            // framing.
            MessageHandler handler = client as MessageHandler;
            // The `as` cast gives null both for a null argument and for any other IRequestSender,
            // so either case throws here.
            if (handler == null) throw new ArgumentException(StringTable.GetString(23060));
            this.messageHandler = handler;
        }

        /// <summary>
        /// SetIdentity gives this transport a MessageHandler.
        /// </summary>
        protected override IRequestSender CreateOwner() => new MessageHandler();

        /// <summary>
        /// 构建信道。
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal override IConnection CreateConnection(NetworkStream stream, IPEndPoint remoteEndPoint)
        {
            var contract = this.messageHandler.GetContract();
            // The same contract object supplies the start and end tokens and is also handed to
            // ReceiveSource whole, together with the buffer size from the base class.
            var channel = new ReceiveSource(stream, base.GetBufferSize(), contract.StartToken, contract.EndToken, contract);
            // The handler is also passed to each connection, so all connections share this single
            // handler instance.
            return new TcpConnection(channel, remoteEndPoint, this.messageHandler);
        }

        /// <summary>
        /// 初始化。
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Initialize()
        {
            // Stays null when no credential is required, so the check below passes straight
            // through to base.Initialize.
            string error = null;
            // A non-null result from Validate aborts before base.Initialize runs.
            if (this.RequireCredential)
            {
                error = CredentialProvider.GetInstance().Validate();
            }
            if (error != null)
            {
                throw new Exception(string.Format(StringTable.GetString(22228), error));
            }

            base.Initialize();
        }

        /// <summary>
        /// 接收网络消息
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal override void BeginReceive(IConnection connection)
        {
            try
            {
                // A connection that is not a TcpConnection throws InvalidCastException here, which
                // falls into the else branch and is only logged, without closing the session.
                var tcpConnection = ((TcpConnection)connection);

                //异步接收
                tcpConnection.GetNetworkStream().BeginRead(tcpConnection.GetBuffer(), tcpConnection.GetReadOffset(), tcpConnection.GetReadCount(), new AsyncCallback(OnReceiveCompleted), tcpConnection);
            }
            catch (Exception ex)
            {
                if (ex is IOException || ex is ObjectDisposedException)
                {
                    this.CloseSession(connection, SelneVex.Server.DisconnectedType.NetworkInterrupted); //对方或自己关闭了连接（自己: heartbeat解析出问题)。
                }
                else
                {
                    Logger.Log(ex, StringTable.GetString(23154), ErrorLevel.Standard);
                }
            }
        }

        /// <summary>
        /// 异步接收数据时，用于接收的异步回调。
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnReceiveCompleted(IAsyncResult result)
        {
            // This is the connection object that was passed as state to BeginRead, either in
            // BeginReceive or in the re-arm at the end of this method.
            var connection = (TcpConnection)result.AsyncState;
            // The check runs before EndRead, so a connection that is already closed starts no
            // further read.
            if (connection.IsClosed())
                return; //连接已关闭时不再接收。
            try
            {
                int readCount = connection.GetNetworkStream().EndRead(result);
                // A zero-byte EndRead means the remote side has shut down its end of the stream.
                if (readCount <= 0)
                {
                    this.CloseSession(connection, SelneVex.Server.DisconnectedType.NetworkInterrupted); //对方关闭了连接。客户端异常退出时会受影响。
                    return;
                }
                // Records how many bytes arrived, so the read offset and the next TakeNextMessage
                // both see the new data.
                connection.OnDataRead(readCount); //“实际”读取的字节数
                this.OnDataReceived(connection, connection.GetBuffer());

                //逐条取出已收完整的消息并处理。
                string text = connection.TakeNextMessage();
                // Drains every complete message from this read. A read holding two whole messages
                // and half of a third dispatches two and leaves the half in the buffer.
                while (text != null)
                {
                    var message = this.messageHandler.ParseMessage(text);
                    // A failed parse ends the session at once, and any later messages still in the
                    // buffer are not handled. The session is closed first, then the failure is
                    // logged, then OnInvalidMessage is raised.
                    if (message == null)
                    {
                        this.CloseSession(connection, SelneVex.Server.DisconnectedType.InvalidMessage); //收到不完整头部。连接可能被拦截、串改。
                        Logger.Log(StringTable.GetString(18754),
                            string.Format(StringTable.GetString(18782), connection.GetRemoteEndPoint(), SelneVex.Core.MessageInvalidType.InvalidHeader),
                            StringTable.GetString(23284), ErrorLevel.High);
                        this.OnInvalidMessage(connection.GetRemoteEndPoint(), SelneVex.Core.MessageInvalidType.InvalidHeader);
                        return;
                    }

                    this.HandleMessage(connection, message);
                    text = connection.TakeNextMessage();
                }

                //若没有收到完整消息则继续异步接收。
                if (!this.IsStopped && !connection.IsClosed())
                {
                    // Reached only after no complete message is left. A full buffer here means a
                    // single message is larger than the buffer and can never complete.
                    if (connection.IsBufferFull())
                    {
                        this.CloseSession(connection, SelneVex.Server.DisconnectedType.InvalidMessage);
                        Logger.Log(StringTable.GetString(18754),
                            string.Format(StringTable.GetString(18782), connection.GetRemoteEndPoint(), SelneVex.Core.MessageInvalidType.MessageSizeOverflow),
                            StringTable.GetString(23284), ErrorLevel.High);
                        this.OnInvalidMessage(connection.GetRemoteEndPoint(), SelneVex.Core.MessageInvalidType.MessageSizeOverflow);
                        return;
                    }

                    // Reception continues only through this chain of callbacks, so any path that
                    // returns without reaching this line stops reading for this connection.
                    connection.GetNetworkStream().BeginRead(connection.GetBuffer(), connection.GetReadOffset(), connection.GetReadCount(), new AsyncCallback(OnReceiveCompleted), connection);
                }
            }
            catch (Exception ex)
            {
                // IOException and ObjectDisposedException mean the stream was closed by either
                // side and are treated as a network drop; any other error is logged and the
                // client is disconnected, since no further read is started.
                if (ex is IOException || ex is ObjectDisposedException)
                {
                    this.CloseSession(connection, SelneVex.Server.DisconnectedType.NetworkInterrupted); //对方或自己关闭了连接。
                }
                else
                {
                    Logger.Log(ex, StringTable.GetString(23284), ErrorLevel.Standard);
                    this.CloseSession(connection, SelneVex.Server.DisconnectedType.InvalidMessage);
                }
            }
        }
    }
}
