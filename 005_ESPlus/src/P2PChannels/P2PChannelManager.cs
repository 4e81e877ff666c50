/*
 * Manages UDP peer-to-peer channels for one logged-in user. Start records the user, public IP and
 * session handler, then opens a UdpChannel and sends a fixed 4-byte probe to the server endpoint
 * three times. When the server answers from that endpoint with exactly four bytes, the reply is
 * read as the public port, the probe handler is detached and a UdpSessionHost is built on the same
 * channel, after which the handshake callbacks run. Sessions the host reports as P2P are tracked
 * by peer user ID, raising opened and closed events. Until the host exists, connect, send and
 * close calls return without effect.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using ESBasic;
using ESBasic.Loggers;
using ESBasic.ObjectManagement.Managers;
using ESPlus.Application.P2PSession;
using ESPlus.Application.P2PSession.Passive;
using SelneVex;
using SelneVex.Core;
using SelneVex.Engine.Udp.Reliable;
using ChannelFramework;
using SessionApi;
using Connection;
using UdpTransport;
using EmbeddedTextCodec;


namespace P2PChannels
{

    /// <summary>
    /// P2P被动通道组件类。
    /// </summary>
    internal class P2PChannelManager : IP2PChannelHost, IPeerSessionControl, IDisposable, IP2PSessionLifecycle
    {
        /// <summary>
        /// Static, so it is shared by all instances; Start sets it to true and nothing here sets it
        /// back.
        /// </summary>
        internal static bool IsStarted;
        private IP2PSessionHandler _SessionHandler;
        private bool _IsClosed = false;
        private AgileIPE _ServerIPE;
        private UdpSessionHost _UdpSessionHost;
        private string _LoggedUserID;
        public string publicIp;
        private AgileIPE _PublicIPE;
        /// <summary>
        /// One state per peer user ID; send, reachability, close and feedback routing all look
        /// peers up here.
        /// </summary>
        private SafeDictionary<string, P2PChannelState> _P2PChannelStateDic = new SafeDictionary<string, P2PChannelState>();
        private ListenSettings _ListenSettings;
        /// <summary>
        /// Copied into each new channel's Enabled flag when it opens, and SendMessage refuses
        /// channels whose flag is false.
        /// </summary>
        private bool _ChannelsEnabled;
        private P2PSessionMessageTypeRoom _SessionMessageType;
        private IAgileLogger _Logger;
        /// <summary>
        /// Public port taken from the server's reply; it stays 0 until that reply arrives and Close
        /// sets it back to 0.
        /// </summary>
        private int _PublicPort;
        private UdpChannel _UdpChannel;
        /// <summary>
        /// Invoked once, right after a valid server reply has produced the session host.
        /// </summary>
        private CbGeneric _HandshakeCompleted;
        private CbGeneric<IPEndPoint, string> _TextReceived;
        private CbGeneric<IPEndPoint, FeedbackVacancyBody> _FeedbackReceived;
        private CbGeneric<IPEndPoint> _SessionClosed;
        private CbGeneric<IPEndPoint, string, ushort> _ChannelError;

        /// <summary>
        /// 当有通道打开时，触发该事件。
        /// 通过设置 P2PChannelState.Enabled = false，可以不启用该P2P通道。
        /// </summary>
        public event CbGeneric<P2PChannelState> P2PChannelOpened = delegate { };

        /// <summary>
        /// 当有通道被关闭时触发。
        /// </summary>
        public event CbGeneric<P2PChannelState> P2PChannelClosed = delegate { };

        /// <summary>
        /// Registers a handler on the delegate that OnAddressDataReceived invokes after the session
        /// host has been built.
        /// </summary>
        public void AddTimeoutHandler(CbGeneric handler)
        {
            this._HandshakeCompleted += handler;
        }

        public void RemoveTimeoutHandler(CbGeneric handler)
        {
            this._HandshakeCompleted -= handler;
        }

        public void SetConfig(ListenSettings settings)
        {
            this._ListenSettings = settings;
        }

        public bool GetChannelsEnabled()
        {
            return this._ChannelsEnabled;
        }

        public void SetChannelsEnabled(bool enabled)
        {
            this._ChannelsEnabled = enabled;
        }

        public void SetRoomMessageType(P2PSessionMessageTypeRoom messageType)
        {
            this._SessionMessageType = messageType;
        }

		public void SetLogger(IAgileLogger iLogger)
		{
			this._Logger = iLogger;
			// A null logger is replaced with an empty one, so the catch blocks can call Log
			// without null checks.
			if (this._Logger == null)
				this._Logger = new EmptyAgileLogger();
		}

        public int GetLocalPort()
        {
            // Needs Start to have run first; before that _UdpChannel is null.
            return this._UdpChannel.GetLocalPort();
        }

        public int GetPeerPort()
        {
            return this._PublicPort;
        }

        public IUdpSender GetUdpNetwork()
        {
            // Needs the session host, which is null before the server reply and again after Close.
            return this._UdpSessionHost.GetUdpNetwork();
        }

        /// <summary>
        /// The fields are set before the probe goes out because the reply handler reads publicIp
        /// and _LoggedUserID to build the public endpoint and the host.
        /// </summary>
        public void Start(string userID, string ip, IP2PSessionHandler handler)
        {
            this._LoggedUserID = userID;
            this.publicIp = ip;
            this._SessionHandler = handler;
            this.SendAndIdentifyAddress();
            P2PChannelManager.IsStarted = true;
        }

        private void SendAndIdentifyAddress()
        {
            // On a retry the handler is detached from the previous channel, so a late reply on it
            // cannot build a host; this works because delegates wrapping the same instance method
            // compare equal.
            if (this._UdpChannel != null)
                this._UdpChannel.RemoveDataReceived(new CbGeneric<IPEndPoint, byte[]>(this.OnAddressDataReceived));
            this._UdpChannel = new UdpChannel(0);
            this._UdpChannel.AddDataReceived(new CbGeneric<IPEndPoint, byte[]>(this.OnAddressDataReceived));
            this._UdpChannel.Initialize();
            byte[] bs = BitConverter.GetBytes((int)123456);
            int counter = 0;
            // Three sends 10 ms apart block the caller for about 30 ms; only the first valid reply
            // is used, since later ones find the host already built.
            while (counter < 3)
            {
                this._UdpChannel.Send(bs, this._ServerIPE.IPEndPoint);
                Thread.Sleep(10);
                counter++;
            }
        }

        /// <summary>
        /// Reads every setting from _ListenSettings, so SetConfig must have been called before the
        /// server reply arrives.
        /// </summary>
        private void CreateUdpSessionHost()
        {
            UdpSessionHost host = new UdpSessionHost();
            host.SetHeartbeatInterval(this._ListenSettings.GetHeartbeatInterval());
            host.SetSessionTimeout(this._ListenSettings.GetSessionTimeout());
            host.SetLogger(this._Logger);
            host.SetResendInterval(this._ListenSettings.GetResendInterval());
            host.SetMaxResendCount(this._ListenSettings.GetMaxResendCount());
            host.SetLocalPort(0);
            host.SetMtu(this._ListenSettings.GetMtu());
            host.SocketSendBuffSize = this._ListenSettings.SocketSendBuffSize;
            // The host runs on the same channel that carried the probe, so it listens on the port
            // the server observed.
            host.Initialize(this._UdpChannel, true, this, this._LoggedUserID);
            host.GetUdpNetwork().UdpSessionClosed += new CbGeneric<IUdpSession, SessionClosedCause>(this.OnUdpSessionClosed);
            host.GetUdpNetwork().UdpSessionOpened += new CbGeneric<IUdpSession>(this.OnUdpSessionOpened);
            this._UdpSessionHost = host;
        }

        private void OnUdpSessionOpened(IUdpSession session)
        {
            // Sessions that are not P2P are ignored and never enter the dictionary.
            if (!session.IsP2PSession())
                return;

            P2PChannelState state = new P2PChannelState(session.GetUserID(), ProtocolType.UDP, new AgileIPE(session.GetRemoteIPE()), DateTime.Now, true, false);
            state.Enabled = this._ChannelsEnabled;
            // Existence is checked before Add so that a session reopening for a known user
            // refreshes its state without raising P2PChannelOpened a second time.
            bool existed = this._P2PChannelStateDic.Contains(session.GetUserID());
            this._P2PChannelStateDic.Add(session.GetUserID(), state);
            if (existed)
                return;

            this.P2PChannelOpened(state);
        }

        private void OnUdpSessionClosed(IUdpSession session, SessionClosedCause cause)
        {
            if (!session.IsP2PSession())
                return;

            // No entry means the channel was already removed, for example by CloseP2PChannel, so
            // no second closed event is raised.
            P2PChannelState state = this._P2PChannelStateDic.Get(session.GetUserID());
            if (state == null)
                return;

            this._P2PChannelStateDic.Remove(session.GetUserID());
            this.P2PChannelClosed(state);
        }

        private void OnAddressDataReceived(IPEndPoint ipe, byte[] data)
        {
            // The lock serializes replies, and together with the host null check it makes only the
            // first valid reply build a host.
            lock (this._UdpChannel)
            {
                try
                {
                    if (this._UdpSessionHost != null)
                        return;
                    // Only a 4-byte datagram from the server endpoint counts. Its int is read in
                    // machine byte order: on a little-endian machine the bytes 50 C3 00 00 give
                    // port 50000, making _PublicIPE publicIp:50000.
                    if (!ipe.Equals(this._ServerIPE.IPEndPoint))
                        return;
                    if (data.Length != 4)
                        return;

                    this._PublicPort = BitConverter.ToInt32(data, 0);
                    this._PublicIPE = new AgileIPE(this.publicIp, this._PublicPort);
                    this._UdpChannel.RemoveDataReceived(new CbGeneric<IPEndPoint, byte[]>(this.OnAddressDataReceived));
                    this.CreateUdpSessionHost();
                    if (this._HandshakeCompleted != null)
                    {
                        this._HandshakeCompleted();
                    }
                }
                catch (Exception ee)
                {
                    // The error is logged and not rethrown; if the host was not built,
                    // RetryHandshake can run the exchange again.
                    this._Logger.Log(ee, EmbeddedTextLoader.ReadEmbeddedString(6658), ErrorLevel.High);
                }
            }
        }

        /// <summary>
        /// 关闭组件。
        /// </summary>
        public void Close()
        {
            // Returns at once when there is no host, so repeated calls are harmless; afterwards
            // the host is null and a new handshake can build another.
            if (this._UdpSessionHost == null)
                return;

            this._UdpSessionHost.GetUdpNetwork().CloseAllSessions();
            this._P2PChannelStateDic.Clear();
            this._PublicPort = 0;
            this._UdpSessionHost.Dispose();
            this._UdpSessionHost = null;
        }

        public void RetryHandshake()
        {
            // Opens a new channel and sends a new probe; a host is only built if none exists.
            this.SendAndIdentifyAddress();
        }

        /// <summary>
        /// 获取P2P通道数据。
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, P2PChannelState> GetP2PChannelState()
        {
            return this._P2PChannelStateDic.ToDictionary();
        }
        public P2PChannelState GetP2PChannelState(string destUserID)
        {
            return this._P2PChannelStateDic.Get(destUserID);
        }

        public void BeginConnect(UserAddressInfo clientInfo)
        {
            this.DoP2PConnect(clientInfo);
        }

        public void P2PConnectAsyn(UserAddressInfo clientInfo)
        {
			// Runs on the thread pool because each connect attempt blocks with Thread.Sleep for
			// several hundred milliseconds.
			Task.Run(() => this.BeginConnect(clientInfo));
        }

        /// <summary>
        /// 开始构建P2P连接。
        /// </summary>
        /// <param name="clientInfo"></param>
        private void DoP2PConnect(UserAddressInfo clientInfo)
        {
            if (this._UdpSessionHost == null)
                return;

            if (clientInfo.P2PAddress == null)
                return;

            // Equal public IPs are treated as one network, so only the private address is tried;
            // otherwise the public address (when its port is above 0) is tried first, then the
            // private one. That case sends 6 synch packets and blocks about 600 ms.
            // IPAddress.Parse throws FormatException for a malformed address, and nothing here
            // catches it.
            if (this.publicIp == clientInfo.P2PAddress.PublicIP)
            {
                this.SendSynchMessage(clientInfo.UserID, new IPEndPoint(IPAddress.Parse(clientInfo.P2PAddress.PrivateIP),
                    clientInfo.P2PAddress.PrivateUdpPort));
            }
            else
            {
                if (clientInfo.P2PAddress.PublicUdpPort > 0)
                {
                    this.SendSynchMessage(clientInfo.UserID, new IPEndPoint(IPAddress.Parse(clientInfo.P2PAddress.PublicIP),
                        clientInfo.P2PAddress.PublicUdpPort));
                }

                this.SendSynchMessage(clientInfo.UserID, new IPEndPoint(IPAddress.Parse(clientInfo.P2PAddress.PrivateIP),
                    clientInfo.P2PAddress.PrivateUdpPort));
            }
        }

        /// <summary>
        /// 尝试打洞。
        /// </summary>
        private void SendSynchMessage(string destUserID, IPEndPoint ipe)
        {
            if (this._UdpSessionHost == null)
                return;

            // Three synch packets 100 ms apart, blocking the caller for about 300 ms per endpoint.
            for (int j = 0; j < 3 ; j++)
            {
                this._UdpSessionHost.GetUdpNetwork().SendSynch(ipe);

                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// 关闭某P2P通道。
        /// </summary>
        /// <param name="destUserID"></param>
        public void CloseP2PChannel(string destUserID)
        {
            if (this._UdpSessionHost == null)
                return;

            P2PChannelState state = this._P2PChannelStateDic.Get(destUserID);
            if (state == null)
                return;

            // The entry is removed before the session is closed and the event raised here directly;
            // when the session host reports the closed session, OnUdpSessionClosed finds no entry
            // and does nothing.
            this._P2PChannelStateDic.Remove(destUserID);
            // The session is closed by the endpoint recorded when the channel opened.
            this._UdpSessionHost.GetUdpNetwork().CloseSession(state.DestIPE.IPEndPoint);

            this.P2PChannelClosed(state);
        }

        /// <summary>
        /// 判断某P2P通道是否存在。
        /// </summary>
        /// <param name="destUserID"></param>
        /// <returns></returns>
        public bool IsP2PChannelExist(string destUserID)
        {
            return this._P2PChannelStateDic.Contains(destUserID);
        }

        public bool? IsChannelReachable(string destUserID)
        {
            // Null means unknown, either because there is no host or because there is no channel
            // for this user; otherwise the host's liveness check decides.
            if (this._UdpSessionHost == null)
                return null;
            P2PChannelState state = GetP2PChannelState(destUserID);
            if (state == null)
                return null;
            return this._UdpSessionHost.GetUdpNetwork().IsSessionLive(state.DestIPE.IPEndPoint);
        }

        /// <summary>
        /// 发送消息。
        /// </summary>
        /// <param name="destUserID"></param>
        /// <param name="msgInfo"></param>
        /// <param name="isReliable">是否可靠发送。</param>
        /// <param name="actionOnChannelIsBusy">指定当所有通道均忙时的策略。</param>
        /// <returns></returns>
        public bool SendMessage(string destUserID, MessageModels.Message msgInfo,
            bool isReliable, ActionTypeOnChannelIsBusy actionOnChannelIsBusy)
        {
            bool isSuccess = false;
            // False when there is no host, no channel or the channel is disabled.
            if (this._UdpSessionHost == null)
            {
                return false;
            }

            P2PChannelState p2PChannelState = this._P2PChannelStateDic.Get(destUserID);
            if (p2PChannelState == null || !p2PChannelState.Enabled)
            {
                return false;
            }

            try
            {
                if (isReliable)
                {
                    this._UdpSessionHost.SendReliable(p2PChannelState.DestIPE.IPEndPoint, msgInfo, actionOnChannelIsBusy);
                }
                else
                {
                    this._UdpSessionHost.SendUnreliable(p2PChannelState.DestIPE.IPEndPoint, msgInfo, actionOnChannelIsBusy);
                }
                
                p2PChannelState.MessageSent();

                // True only means the host's send call returned without throwing, not that the
                // peer received the message; MessageSent is counted only on this path.
                isSuccess = true;
            }
            catch (System.Exception ee)
            {
                this._Logger.Log(ee, EmbeddedTextLoader.ReadEmbeddedString(6850), ErrorLevel.High);
                isSuccess = false;
            }

            return isSuccess;
        }

        public void AddTextReceivedHandler(CbGeneric<IPEndPoint, string> handler)
        {
            this._TextReceived += handler;
        }

        public void RemoveTextReceivedHandler(CbGeneric<IPEndPoint, string> handler)
        {
            this._TextReceived -= handler;
        }

        public void AddFeedbackHandler(CbGeneric<IPEndPoint, FeedbackVacancyBody> handler)
        {
            this._FeedbackReceived += handler;
        }

        public void RemoveFeedbackHandler(CbGeneric<IPEndPoint, FeedbackVacancyBody> handler)
        {
            this._FeedbackReceived -= handler;
        }

        public void AddSessionClosedHandler(CbGeneric<IPEndPoint> handler)
        {
            this._SessionClosed += handler;
        }

        public void RemoveSessionClosedHandler(CbGeneric<IPEndPoint> handler)
        {
            this._SessionClosed -= handler;
        }

        public void AddChannelErrorHandler(CbGeneric<IPEndPoint, string, ushort> handler)
        {
            this._ChannelError += handler;
        }

        public void RemoveChannelErrorHandler(CbGeneric<IPEndPoint, string, ushort> handler)
        {
            this._ChannelError -= handler;
        }

        public void ForwardToRemote(string text)
        {
            // _PublicIPE stays null until the server reply, so text is dropped before then.
            if (this._PublicIPE == null)
                return;

            this._SessionHandler.ForwardToRemote(this._PublicIPE, text);
        }

        public void SendRelayMessage(string destUserID, AgileIPE ipe, string text)
        {
            this._SessionHandler.SendRelayMessage(destUserID, ipe, text);
        }

        public void NotifyPortChange(string destUserID, ushort port)
        {
            this._SessionHandler.NotifyPortChange(destUserID, port);
        }

        public void RouteFeedback(IPEndPoint ipe, FeedbackVacancyBody body)
        {
            string destUserID = null;
            // Reverse lookup from endpoint to user by a linear scan; when no channel matches, the
            // handler is still called with a null user ID.
            foreach (P2PChannelState state in this._P2PChannelStateDic.GetAll())
            {
                if (state.DestIPE.Equals(new AgileIPE(ipe)))
                {
                    destUserID = state.DestUserID;
                    break;
                }
            }

            this._SessionHandler.HandleFeedback(destUserID, body);
        }

        public void SendFeedback(string destUserID, FeedbackVacancyBody body)
        {
            // Feedback for a user with no channel is dropped; otherwise it goes to the callbacks
            // with that channel's endpoint.
            P2PChannelState state = this._P2PChannelStateDic.Get(destUserID);
            if (state == null)
                return;

            if (this._FeedbackReceived != null)
            {
                this._FeedbackReceived(state.DestIPE.IPEndPoint, body);
            }
        }

        public void RaiseTextReceived(IPEndPoint ipe, string text)
        {
            if (this._TextReceived != null)
            {
                this._TextReceived(ipe, text);
            }
        }

        public void RaiseChannelError(string destUserID, ushort code)
        {
            // Unknown users raise nothing; known ones report their endpoint, user ID and code.
            P2PChannelState state = this._P2PChannelStateDic.Get(destUserID);
            if (state == null)
                return;

            if (this._ChannelError != null)
            {
                this._ChannelError(state.DestIPE.IPEndPoint, destUserID, code);
            }
        }

        public void RaiseSessionClosed(string destUserID, IPEndPoint ipe)
        {
            // Only the endpoint reaches the callbacks; destUserID is not passed on.
            if (this._SessionClosed != null)
            {
                this._SessionClosed(ipe);
            }
        }

        /// <summary>
        /// P2P通道组件类关闭时触发。
        /// </summary>
        public void Dispose()
        {
            // Disposes the host only; unlike Close it does not clear channel states or reset the
            // host field and public port.
            if (this._UdpSessionHost != null)
				this._UdpSessionHost.Dispose();
        }
    }

}
