using System;
using System.Collections.Generic;
using ESBasic;
using ESBasic.Loggers;
using SelneVex;
using SelneVex.Engine.Udp.Reliable;
using System.Net;
using System.Threading;
using ESBasic.Helpers;
using ESBasic.ObjectManagement.Managers;
using ReliableUdp;
using App.Protocol;
using Protocol.Framing;
using Protocol.Pairs;
using Protocol.Text;
using UdpSending;
using UdpSessionTypes;
using ResourceCipher;

namespace ReliableUdpSessions
{
    internal class ReliableUdpSessionManager : UdpSessions.ReliableUdpManagerBase, UdpSocket, IUdpSessionStateViewer
    {
        #region Fields
        private volatile bool isDisposed;
        private IAgileLogger logger;
        private IFeedbackSender feedbackSender;
        private UdpSocket udpSocket;

        private int mtuSize;
        private int updateInterval;
        private EventSafeTrigger eventTrigger;
        private SafeDictionary<IPEndPoint, ReliableOutSession> outSessions;
        private SafeDictionary<IPEndPoint, InUdpSession> inSessions;
        private CbGeneric<IPEndPoint, byte[]> cb_udpServerReceived;
        private string localIdentity;
        private int heartbeatSpan;
        private int sessionTimeout;
        #endregion

        /// <summary>
        /// Runs its sessions over udpSocket; feedbackSender relays what must also go through the
        /// server. resendInterval and heartbeatInterval in ms, sessionTimeout in seconds.
        /// </summary>
        public ReliableUdpSessionManager(UdpSocket udpSocket, IFeedbackSender feedbackSender, string localIdentity, IAgileLogger logger, int resendInterval, int heartbeatInterval, int sessionTimeout)
        {
            this.udpSocket = udpSocket;
            this.feedbackSender = feedbackSender;
            this.localIdentity = localIdentity;
            this.logger = logger;
            this.updateInterval = resendInterval;
            this.heartbeatSpan = Math.Max(1, heartbeatInterval / 100);
            this.sessionTimeout = sessionTimeout;
            this.mtuSize = 10 * 1024 * 1024;
        }

        public void AddDataReceived(CbGeneric<IPEndPoint, byte[]> handler)
        {
            this.cb_udpServerReceived += handler;
        }

        public void RemoveDataReceived(CbGeneric<IPEndPoint, byte[]> handler)
        {
            this.cb_udpServerReceived -= handler;
        }

        #region 事件
        /// <summary>
        /// Udp会话打开时触发。
        /// </summary>
        public event CbGeneric<UdpSessionBase> UdpSessionOpened;

        /// <summary>
        /// UDP会话关闭时触发。
        /// </summary>
        public event CbGeneric<UdpSessionBase, SessionClosedCause> UdpSessionClosed;
        #endregion

        public string GetSelfIdentity()
        {
            return this.localIdentity;
        }

        private void SessionBinding(IPEndPoint epFrom, string bindingIdentity, ushort mtu)
        {
            ReliableOutSession session = this.outSessions.Get(epFrom);
            if (session != null)
            {
                session.SetMtu(mtu);
            }
        }

        private void SessionHopTimeout(IPEndPoint epFrom)
        {
            ReliableOutSession session = this.outSessions.Get(epFrom);
            if (session != null)
            {
                session.Close(SessionClosedCause.DestExit, false); //后面的remove会触发事件
                this.RemoveUdpSession(session, SessionClosedCause.DestExit);
            }

            InUdpSession inSes = this.inSessions.Get(epFrom);
            if (inSes != null)
            {
                inSes.Close(SessionClosedCause.DestExit, false); //后面的remove会触发事件
                this.RemoveUdpSession(inSes, SessionClosedCause.DestExit);
            }
        }

        /// <summary>
        /// Hooks the socket and the relayed handlers and starts the tick and update loops.
        /// </summary>
        public void Initialize()
        {
            this.outSessions = new SafeDictionary<IPEndPoint, ReliableOutSession>();
            this.inSessions = new SafeDictionary<IPEndPoint, InUdpSession>();
            this.eventTrigger = new EventSafeTrigger(this.logger, typeof(ReliableUdpSessionManager).ToString());
            this.feedbackSender.AddMessageReceivedHandler(new CbGeneric<IPEndPoint, string>(this.onSessionAccepted));
            this.feedbackSender.AddFeedbackVacancyHandler(new CbGeneric<IPEndPoint, FeedbackVacancyBody>(this.feedbackVacancies));
            this.feedbackSender.AddDisconnectedHandler(new CbGeneric<IPEndPoint>(this.SessionHopTimeout));
            this.feedbackSender.AddChannelAddressHandler(new CbGeneric<IPEndPoint, string, ushort>(this.SessionBinding));
            this.udpSocket.AddDataReceived(new CbGeneric<IPEndPoint, byte[]>(this._onPacketReceived));
            this.udpSocket.Initialize();
            new Thread(new ThreadStart(this._tick)) { IsBackground = true }.Start();
            new Thread(new ThreadStart(this._update)) { IsBackground = true }.Start();
        }

        /// <summary>
        /// 处理收到的包
        /// </summary>
        /// <param name="epFrom"></param>
        /// <param name="packetData"></param>
        private void _onPacketReceived(IPEndPoint epFrom, byte[] packetData)
        {
            try
            {
                UdpPacketReader p = UdpPacketReader.Parse(packetData);
                if (p == null)
                {
                    return;
                }

                switch (p.Type())
                {
                    case 0:
                        UdpConnectRequest request = UdpConnectRequest.FromBytes(packetData, 4, p.Length());
                        this.AcceptInboundSession(p.Flags(), request.Key, epFrom, new AgileIPE(request.Value, request.Code));
                        break;
                    case 1:
                        UdpTextMessage message = UdpTextMessage.FromBytes(packetData, 4, p.Length());
                        this.Execute_OutSessionRequest(epFrom, message.Text);
                        break;
                    case 2:
                        {
                            InUdpSession inSes = this.inSessions.Get(epFrom);
                            if (inSes != null && inSes.GetConnectionID() == p.Flags())
                            {
                                PacketLimits body = PacketLimits.FromBytes(packetData, 4, p.Length());
                                inSes.ReceiveData(body);
                            }
                        }
                        break;
                    case 4:
                        {
                            FeedbackVacancyBody feedbackVacanBody = FeedbackVacancyBody.Parse(packetData, 4, p.Length());
                            ReliableOutSession outSes = this.outSessions.Get(epFrom);
                            if (outSes != null)
                            {
                                outSes.OnFeedback(feedbackVacanBody, true);
                            }
                        }
                        break;
                    case 5:
                        this.SessionHopTimeout(epFrom);
                        break;
                    case 6:
                        {
                            InUdpSession inSes = this.inSessions.Get(epFrom);
                            if (inSes != null)
                            {
                                inSes.OnHeartbeat();
                            }
                        }
                        break;
                    case 7:
                        {
                            InUdpSession inSes = this.inSessions.Get(epFrom);
                            if (inSes != null && inSes.GetConnectionID() == p.Flags())
                            {
                                UdpSegmentBody segment = UdpSegmentBody.Parse(packetData, 4, p.Length());
                                this.feedbackSender.ForwardAddress(inSes.GetSessionId(), (ushort)(44 + segment.BodyTotalLength));
                            }
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                this.logger.Log(ex, StringTable.GetString(20450), ErrorLevel.Standard);
            }
        }

        private void _tick()
        {
            int tick = 0;
            int outSessionSpan = 10;
            while (!this.isDisposed)
            {
                try
                {
                    Thread.Sleep(10);

                    foreach (InUdpSession inSes in this.inSessions.GetAllReadonly())
                    {
                        inSes.Tick(10);
                    }

                    if (tick % outSessionSpan == 0)
                    {
                        foreach (ReliableOutSession outSes in this.outSessions.GetAllReadonly())
                        {
                            outSes.Tick(100);
                        }
                    }

                    tick++;
                }
                catch (Exception ex)
                {
                    this.logger.Log(ex, StringTable.GetString(20598), ErrorLevel.Standard);
                }
            }
        }

        private void _update()
        {
            int tick = 0;
            int heartbeatSpan = this.heartbeatSpan;
            while (!this.isDisposed)
            {
                try
                {
                    Thread.Sleep(100);

                    foreach (InUdpSession inUs in this.inSessions.GetAllReadonly())
                    {
                        FeedbackVacancyBody feedbackVacanBody = inUs.GetFeedbackVacancies();
                        if (feedbackVacanBody != null)
                        {
                            this.feedbackSender.ForwardFeedbackToChannel(inUs.GetRemoteEndPoint(), feedbackVacanBody);
                        }
                    }

                    if (tick % heartbeatSpan == 0)
                    {
                        foreach (ReliableOutSession outSes in this.outSessions.GetAllReadonly())
                        {
                            outSes.SendHeartbeat();
                            outSes.CheckFeedbackTimeout();
                        }

                        foreach (InUdpSession inSes in this.inSessions.GetAllReadonly())
                        {
                            inSes.CheckTimeout();
                        }
                    }

                    tick++;
                }
                catch (Exception ex)
                {
                    this.logger.Log(ex, StringTable.GetString(20728), ErrorLevel.Standard);
                }
            }
        }

        /// <summary>
        /// 处理发往对端的反馈消息
        /// </summary>
        /// <param name="epTo"></param>
        /// <param name="feedbackVacanBody"></param>
        private void feedbackVacancies(IPEndPoint epTo, FeedbackVacancyBody feedbackVacanBody)
        {
            ReliableOutSession valSes = this.outSessions.Get(epTo);
            if (valSes != null)
            {
                valSes.OnFeedback(feedbackVacanBody, false);
            }
        }

        private void onSessionAccepted(IPEndPoint epFrom, string destIdentity)
        {
            this.Execute_OutSessionRequest(epFrom, destIdentity);
        }

        private void Execute_OutSessionRequest(IPEndPoint relEP, string destIdentity)
        {
            // The accept can arrive both directly and relayed by the server; the second one must
            // not restart the stream IDs of the session already open.
            ReliableOutSession existing = this.outSessions.Get(relEP);
            if (existing != null && !existing.IsClosing)
            {
                return;
            }

            ReliableOutSession us = new ReliableOutSession(this.udpSocket, relEP, destIdentity, this.updateInterval);
            us.AddClosedHandler(new CbGeneric<UdpSessionBase, SessionClosedCause>(this.onUdpSessionClosed));

            this.outSessions.Add(relEP, us);

            InUdpSession inSes = this.inSessions.Get(relEP);
            if (inSes != null)
            {
                inSes.SetDuplex(true);
            }

            this.eventTrigger.Action<UdpSessionBase>(StringTable.GetString(20860), this.UdpSessionOpened, us);
        }

        private void onUdpSessionClosed(UdpSessionBase session, SessionClosedCause cause)
        {
            this.RemoveUdpSession(session, cause);
        }

        public void FlushPackets(IPEndPoint destEP)
        {
            DataPacket packet = DataPacket.CreateConnect(this.localIdentity, destEP);
            byte[] data = packet.ToBytes();
            this.udpSocket.Send(data, destEP);
        }

        /// <summary>
        /// 处理对端发来的连接请求，建立入站会话并回应。
        /// </summary>
        public void AcceptInboundSession(byte destIdentityID, string destIdentity, IPEndPoint serverEP, AgileIPE relayIPE)
        {
            InUdpSession tmpSes = this.inSessions.Get(serverEP);
            if (tmpSes != null)
            {
                if (tmpSes.GetConnectionID() == destIdentityID)
                {
                    return;
                }

                tmpSes.Close(SessionClosedCause.DestIdentityChanged, false);
                this.RemoveUdpSession(tmpSes, SessionClosedCause.DestIdentityChanged);
            }

            InUdpSession us = new InUdpSession(this.udpSocket, destIdentityID, serverEP, destIdentity, this.updateInterval, this.sessionTimeout);
            us.SetDuplex(this.outSessions.Get(serverEP) != null);
            us.AddDataReceived(new CbGeneric<UdpSessionBase, byte[]>(this.onSessionDataReceived));
            us.AddClosedHandler(new CbGeneric<UdpSessionBase, SessionClosedCause>(this.onUdpSessionClosed));

            this.inSessions.Add(serverEP, us);
            this.eventTrigger.Action<UdpSessionBase>(StringTable.GetString(20860), this.UdpSessionOpened, us);

            DataPacket reply = DataPacket.CreateAccept(this.localIdentity);
            byte[] replyBytes = reply.ToBytes();
            this.udpSocket.Send(replyBytes, serverEP);
            this.feedbackSender.ForwardSend(destIdentity, relayIPE, this.localIdentity);
        }

        private void onSessionDataReceived(UdpSessionBase session, byte[] data)
        {
            if (this.cb_udpServerReceived != null)
            {
                this.cb_udpServerReceived(session.GetRemoteEndPoint(), data);
            }
        }

        /// <summary>
        /// 向远方发包
        /// </summary>
        /// <param name="packet"></param>
        public void Post(byte[] packet, IPEndPoint destEP)
        {
            this.Send(packet, destEP);
        }

        /// <summary>
        /// 向对端发送数据
        /// </summary>
        /// <param name="packet"></param>
        public void Send(byte[] packet, IPEndPoint destEP)
        {
            if (packet.Length > this.mtuSize)
            {
                throw new Exception(StringTable.GetString(20896));
            }

            ReliableOutSession sess = this.outSessions.Get(destEP);
            if (sess == null)
            {
                return;
            }

            sess.SendBuffer(packet);
        }

        private void RemoveUdpSession(UdpSessionBase session, SessionClosedCause cause)
        {
            if (session.IsOpen())
            {
                this.outSessions.Remove(session.GetRemoteEndPoint());
            }
            else
            {
                this.inSessions.Remove(session.GetRemoteEndPoint());
            }

            this.eventTrigger.Action<UdpSessionBase, SessionClosedCause>(StringTable.GetString(20940), this.UdpSessionClosed, session, cause);
        }

        /// <summary>
        /// 主动关闭与对端的会话。
        /// </summary>
        /// <param name="destEP"></param>
        public void CloseSessionActively(IPEndPoint destEP)
        {
            ReliableOutSession outSes = this.outSessions.Get(destEP);
            if (outSes != null)
            {
                outSes.Close(SessionClosedCause.ActiveClose, false);
                this.RemoveUdpSession(outSes, SessionClosedCause.ActiveClose);
            }

            InUdpSession inSes = this.inSessions.Get(destEP);
            if (inSes != null)
            {
                inSes.Close(SessionClosedCause.ActiveClose, false);
                this.RemoveUdpSession(inSes, SessionClosedCause.ActiveClose);
            }
        }

        /// <summary>
        /// 关闭所有udp会话
        /// </summary>
        public void CloseAllSessions()
        {
            foreach (ReliableOutSession session in this.outSessions.GetAllReadonly())
            {
                session.Close(SessionClosedCause.ActiveClose, false);
                this.RemoveUdpSession(session, SessionClosedCause.ActiveClose);
            }

            foreach (InUdpSession session in this.inSessions.GetAllReadonly())
            {
                session.Close(SessionClosedCause.ActiveClose, false);
                this.RemoveUdpSession(session, SessionClosedCause.ActiveClose);
            }
            this.inSessions.Clear();
            this.outSessions.Clear();
        }

        /// <summary>
        /// True while the outbound session to destEP has to hold back new data (the channel is busy).
        /// </summary>
        public bool IsAddressReachable(IPEndPoint destEP)
        {
            ReliableOutSession session = this.outSessions.Get(destEP);
            if (session == null)
            {
                return false;
            }
            return session.CanResend(1);
        }

        /// <summary>
        /// Null when there is no outbound session with destEP; else whether it is still open.
        /// </summary>
        public bool? IsSessionLive(IPEndPoint destEP)
        {
            ReliableOutSession session = this.outSessions.Get(destEP);
            if (session == null)
            {
                return null;
            }
            return !session.IsClosing;
        }

        public List<OutUdpSessionState> GetOutUdpSessionStates()
        {
            List<OutUdpSessionState> states = new List<OutUdpSessionState>();
            foreach (ReliableOutSession us in this.outSessions.GetAll())
            {
                states.Add(us.GetSessionState());
            }

            return states;
        }

        public List<InUdpSessionState> GetInUdpSessionStates()
        {
            List<InUdpSessionState> states = new List<InUdpSessionState>();
            foreach (InUdpSession us in this.inSessions.GetAll())
            {
                states.Add(us.GetSessionState());
            }

            return states;
        }

        public OutUdpSessionState GetOutUdpSessionState(IPEndPoint dest)
        {
            ReliableOutSession us = this.outSessions.Get(dest);
            if (us != null)
            {
                return us.GetSessionState();
            }
            else
            {
                return null;
            }
        }

        public void Dispose()
        {
            this.isDisposed = true;
            foreach (InUdpSession session in this.inSessions.GetAll())
            {
                this.sendDestroySession(session.GetRemoteEndPoint());  //通知对方
                this.feedbackSender.SendToPublicEndPoint(session.GetSessionId());
            }

            foreach (ReliableOutSession session in this.outSessions.GetAll())
            {
                this.sendDestroySession(session.GetRemoteEndPoint());  //通知对方
                this.feedbackSender.SendToPublicEndPoint(session.GetSessionId());
            }

            this.udpSocket.Dispose();
        }

        private void sendDestroySession(IPEndPoint destEP)
        {
            DataPacket packet = DataPacket.CreateClose();
            byte[] data = packet.ToBytes();
            this.udpSocket.Send(data, destEP);
        }
    }
}
