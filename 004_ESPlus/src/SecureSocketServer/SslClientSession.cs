/*
 * Wraps each accepted TCP connection in a client session, optionally securing it with a
 * server-side TLS handshake, and runs an asynchronous read loop over it. CreateConnection decides
 * per client whether to wrap the stream in an SslStream, using the certificate, the sslForAll flag
 * and a set of addresses learned at runtime. BeginReceive starts the first read.
 * OnReceiveCompleted handles each completed read: it checks plaintext sessions, splits the buffer
 * into messages, validates their type, dispatches them and then issues the next read. SetOwner
 * must be given an SslServer before connections are created, because CreateConnection and message
 * validation use it.
 */
using SelneVex.Core;
using System;

namespace SecureSocketServer
{
    /// <summary>
    /// TCP通讯管理器(异步协议)(安全的TCP会话管理器)。
    /// </summary>
    internal class SslClientSession : ConnectionBase
    {
        /// <summary>
        /// Addresses of clients that must use TLS, shared by every session of this manager. The set
        /// starts empty and grows when a plaintext session sends bytes that do not start with the
        /// protocol version, so that client's next connection gets a handshake.
        /// </summary>
        private IpFilter sslClientIps;
        private SslServer server;
        private System.Security.Cryptography.X509Certificates.X509Certificate2 certificate;
        private System.Security.Authentication.SslProtocols sslProtocols;
        /// <summary>
        /// When true and a certificate is set, every connection is wrapped in TLS. When false, only
        /// addresses already in sslClientIps are.
        /// </summary>
        private bool sslForAll;
        /// <summary>
        /// The read timeout during the handshake, in milliseconds (10 seconds).
        /// </summary>
        private const int HandshakeTimeoutInMSecs = 10000;

        public SslClientSession(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate, System.Security.Authentication.SslProtocols sslProtocols, bool sslForAll)
        {
            this.certificate = certificate;
            this.sslProtocols = sslProtocols;
            this.sslForAll = sslForAll;
            this.sslClientIps = new IpFilter();
        }

        public override ChannelInfo GetReceiveMode() => default(ChannelInfo);

        public override void SetOwner(SerializationBase.IRequestSender sender)
        {
            // The pattern match both checks the type and binds owner, so any other sender,
            // including null, is rejected.
            if (!(sender is SslServer owner)) throw new ArgumentException("SecureSessionManager needs SecureServerSideSuperSocket.");
            server = owner;
        }

        public override SerializationBase.IRequestSender GetOwner() => server;

        internal override IConnection CreateConnection(System.Net.Sockets.NetworkStream networkStream, System.Net.IPEndPoint remoteEndPoint)
        {
            System.IO.Stream s = networkStream;
            // Without a certificate no connection is secured, whatever sslForAll or the address
            // set say.
            if (certificate != null && (sslForAll || sslClientIps.Contains(remoteEndPoint.Address.ToString())))
            {
                var ssl = new System.Net.Security.SslStream(networkStream, false);
                try
                {
                    // This handshake runs synchronously on the accepting path, so a client that
                    // sends no handshake is given up after HandshakeTimeoutInMSecs rather than
                    // stalling later connections. On failure the SslStream is disposed and the
                    // exception rethrown, so no session is created for that client.
                    networkStream.ReadTimeout = HandshakeTimeoutInMSecs;
                    ssl.AuthenticateAsServer(certificate, false, sslProtocols, false);
                    // Resetting to Infinite after a successful handshake keeps later reads on an
                    // idle session from timing out.
                    networkStream.ReadTimeout = System.Threading.Timeout.Infinite;
                    s = ssl;
                }
                catch (System.Exception)
                {
                    ssl.Dispose();
                    throw;
                }
            }

            // s is either the raw NetworkStream or the authenticated SslStream, and the session
            // reads through whichever it gets.
            IConnection session = new ClientSession(s, GetBufferSize(), server.GetMessageReader(), remoteEndPoint, SessionOptions, UncompletedSendingCount4Busy);

            return session;
        }

        public override void Initialize()
        {
            string s = null;
            // When RequireCredential is set, a non-null result from Check aborts Initialize before
            // the base class runs.
            if (RequireCredential) s = Security2.CredentialProvider.GetInstance().Check();
            if (s != null) throw new System.Exception(string.Format("Failed to load certificate file: [{0}].", s));
            base.Initialize();
        }

        internal override void BeginReceive(IConnection session)
        {
            try
            {
                ClientSession s = (ClientSession)session;
                // Each read fills the session buffer from its current offset into its remaining
                // space, with the session passed as callback state.
                s.GetStream().BeginRead(s.GetBuffer(), s.GetOffset(), s.GetRemaining(), OnReceiveCompleted, s);
            }
            catch (System.Exception e)
            {
                // IO and dispose errors close the session. Other errors are only logged here.
                if (e is System.IO.IOException || e is System.ObjectDisposedException) CloseSession(session, SelneVex.Server.DisconnectedType.NetworkInterrupted);
                else Logger.Log(e, "reading", ESBasic.Loggers.ErrorLevel.High);
            }
        }

        protected override void OnReceiveCompleted(System.IAsyncResult result)
        {
            ClientSession session = (ClientSession)result.AsyncState;
            // Callbacks that arrive for an already closed session return without calling EndRead.
            if (session.IsClosed()) return;
            try
            {
                int count = session.GetStream().EndRead(result);
                // A count of zero means the peer closed its side.
                if (count <= 0)
                {
                    CloseSession(session, SelneVex.Server.DisconnectedType.NetworkInterrupted);
                    return;
                }

                // The check runs only in mixed mode: a certificate is set, TLS is not forced, and
                // this session is plaintext. A client that opens with a TLS handshake sends a
                // first byte other than ProtocolVersion, so its address is added and the session
                // closed. On reconnect, CreateConnection finds the address and runs
                // AuthenticateAsServer. If the address is already listed, the bytes go on to
                // normal parsing.
                if (certificate != null && !sslForAll && !session.IsSecure())
                {
                    if (session.GetBuffer()[0] != Messaging.Packets.MessagePacket.ProtocolVersion)
                    {
                        string ip = session.GetRemoteEndPoint().Address.ToString();
                        if (!sslClientIps.Contains(ip))
                        {
                            sslClientIps.Add(ip);
                            CloseSession(session, SelneVex.Server.DisconnectedType.InvalidMessage);
                            return;
                        }
                    }
                }

                // OnBytesRead must run before NextMessage so that the newly read bytes are
                // included in parsing.
                session.OnBytesRead(count);
                OnDataReceived(session, session.GetBuffer());
                ProtocolMessage message = session.NextMessage();
                while (message != null)
                {
                    // A single message with the wrong header type closes the session and drops the
                    // rest of the batch.
                    if (message.GetHeader().GetMessageType() != server.GetExpectedMessageType())
                    {
                        SelneVex.Core.MessageInvalidType t = SelneVex.Core.MessageInvalidType.InvalidHeader;
                        CloseSession(session, SelneVex.Server.DisconnectedType.InvalidMessage);
                        Logger.Log(ResourceCipher.StringTable.GetString(18754), string.Format(ResourceCipher.StringTable.GetString(18782), session.GetRemoteEndPoint(), t), ResourceCipher.StringTable.GetString(23534), ESBasic.Loggers.ErrorLevel.Standard);
                        OnInvalidMessage(session.GetRemoteEndPoint(), t);
                        return;
                    }

                    // With a queue, the message is enqueued after the queue is activated.
                    // Otherwise HandleMessage runs on this callback before the next read is
                    // issued.
                    if (UseMessageQueue())
                    {
                        session.GetMessageQueue().Activate();
                        session.GetMessageQueue().Enqueue(message);
                    }
                    else
                    {
                        HandleMessage(session, message);
                    }
                    message = session.NextMessage();
                }

                // A disconnect requested while messages were being handled takes effect only after
                // the whole batch.
                if (session.IsDisconnectRequested())
                {
                    CloseSession(session, SelneVex.Server.DisconnectedType.NetworkInterrupted);
                    return;
                }

                if (!IsStopped && !session.IsClosed())
                {
                    // A full buffer with no complete message is treated as MessageSizeOverflow and
                    // closes the session.
                    if (session.IsBufferOverflow())
                    {
                        CloseSession(session, SelneVex.Server.DisconnectedType.InvalidMessage);
                        Logger.Log(ResourceCipher.StringTable.GetString(18754), string.Format(ResourceCipher.StringTable.GetString(18782), session.GetRemoteEndPoint(), SelneVex.Core.MessageInvalidType.MessageSizeOverflow), "endreading", ESBasic.Loggers.ErrorLevel.Standard);
                        OnInvalidMessage(session.GetRemoteEndPoint(), SelneVex.Core.MessageInvalidType.MessageSizeOverflow);
                        return;
                    }
                    // If CanContinueReceiving returns false, this callback issues no further read.
                    if (!CanContinueReceiving(session)) return;
                    // Each completed read schedules one more read, which keeps the loop going.
                    session.GetStream().BeginRead(session.GetBuffer(), session.GetOffset(), session.GetRemaining(), OnReceiveCompleted, session);
                }
            }
            catch (System.Exception e)
            {
                // IO and dispose errors mean the connection is gone and close the session; other
                // errors are logged and then close the session as well.
                if (e is System.IO.IOException || e is System.ObjectDisposedException) CloseSession(session, SelneVex.Server.DisconnectedType.NetworkInterrupted);
                else
                {
                    Logger.Log(e, "endreading", ESBasic.Loggers.ErrorLevel.High);
                    CloseSession(session, SelneVex.Server.DisconnectedType.NetworkInterrupted);
                }
            }
        }
    }
}
