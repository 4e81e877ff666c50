/*
 * Keeps reliable UDP sessions with remote peers, keyed by peer endpoint, in two dictionaries:
 * inbound sessions that receive data and outbound sessions that Send writes through. Every
 * datagram from the UdpChannel reaches OnReceivedBytes, which parses a header and dispatches on
 * its message type. A connection request (type 0) creates an inbound session and sends a reply,
 * and an acknowledgement (type 1) creates the outbound session. Two background threads started by
 * the constructor poll both dictionaries: one every 10 ms for feedback ticks and resend checks,
 * and one every 100 ms for vacancy feedback, keep-alives, feedback timeouts and heartbeats.
 * Closures funnel through RaiseUdpSessionClosed, which drops the session from a dictionary and
 * raises UdpSessionClosed, while Dispose stops both loops and tells every peer to close.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Net;
using System.Runtime.CompilerServices;

using SelneVex;
using SelneVex.Engine.Udp.Reliable;
using ESBasic;
using ESBasic.Helpers;
using ESBasic.ObjectManagement.Managers;

using SelneVex.Const;
using Channels;
using UdpTransport;
using ReliableUdp.Outbound;
using ReliableUdpNetwork;

namespace App.ReliableUdp.Sessions
{
    /// <summary>
    /// All session lookups use the peer IPEndPoint as the key, so an endpoint can have one inbound
    /// and one outbound entry at the same time, and most close paths handle both.
    /// </summary>
    internal class ReliableUdpSessionManager : IUdpSender, UdpSocket, IUdpSessionStateViewer
    {
        #region 初始化

        /// <summary>
        /// Same as the full constructor, with an empty local name.
        /// </summary>
        public ReliableUdpSessionManager(UdpChannel udpClient, int myInstanceCode, ESBasic.Loggers.IAgileLogger myLogger, IP2PSessionLifecycle sessionLifecycle)
            : this(udpClient, myInstanceCode, myLogger, sessionLifecycle, "")
        {
        }

        public ReliableUdpSessionManager(UdpChannel udpClient, int myInstanceCode, ESBasic.Loggers.IAgileLogger myLogger, IP2PSessionLifecycle sessionLifecycle, string localName)
        {
            this.udpClient = udpClient;
            this.myLogger = myLogger;
            this.sessionLifecycle = sessionLifecycle;
            // The 44 bytes held back here match the 44 that OnReceivedBytes adds to a body length
            // when it reports a datagram size.
            this.maxUdpDataUnitLenth = ESBasic.MemoryLength.KB_8 - 44;
            this.myInstanceCode = myInstanceCode;
            this.localName = localName;

            this.eventTrigger = new EventSafeTrigger(this.myLogger, "ReliableUdpSessionManager");
            this.inSessionDict = new SafeDictionary<IPEndPoint, ReliableUdpSession>();
            this.outSessionDict = new SafeDictionary<IPEndPoint, ReliableOutSession>();
            // The receive handler is hooked before the polling threads start, so a connection
            // request can create a session as soon as the manager exists.
            this.udpClient.AddDataReceived(this.OnReceivedBytes);

            // Both threads loop until Dispose sets isDisposed. Because they are background
            // threads, they do not keep the process alive.
            Thread sendingThread = new Thread(new ThreadStart(SendingEntrance));
            sendingThread.IsBackground = true;
            sendingThread.Name = "UdpManager:SendingEntrance";
            sendingThread.Start();

            Thread checkingVacancyThread = new Thread(new ThreadStart(CheckingVacancyEntrance));
            checkingVacancyThread.IsBackground = true;
            checkingVacancyThread.Name = "UdpManager:CheckingVacancyEntrance";
            checkingVacancyThread.Start();
        }

        #endregion

        #region 数据成员

        private const string SessionOpenedEventName = "UdpSessionOpened";
        private const string SessionClosedEventName = "UdpSessionClosed";
        /// <summary>
        /// Every body parse in OnReceivedBytes starts at this offset, just after the message
        /// header.
        /// </summary>
        private const int HeaderLength = 4;

        /// <summary>
        /// It is volatile so that the two polling threads see the write made by Dispose and leave
        /// their loops.
        /// </summary>
        private volatile bool isDisposed;//是否被释放
        ESBasic.Loggers.IAgileLogger myLogger;
        private IP2PSessionLifecycle sessionLifecycle;
        UdpChannel udpClient;//UDP客户端
        private int maxUdpDataUnitLenth;//每个Unit装载的最大用户数据长度
        private int myInstanceCode;

        private EventSafeTrigger eventTrigger;
        private SafeDictionary<IPEndPoint, ReliableOutSession> outSessionDict;
        private SafeDictionary<IPEndPoint, ReliableUdpSession> inSessionDict;
        private string localName;

        /// <summary>
        /// Kept private and reached only through AddDataReceived and RemoveDataReceived.
        /// session_DataReceived raises it for data that inbound sessions report.
        /// </summary>
        private event CbGeneric<IPEndPoint, byte[]> DataReceived;

        public event CbGeneric<IUdpSession> UdpSessionOpened;

        public event CbGeneric<IUdpSession, SessionClosedCause> UdpSessionClosed;

        #endregion 数据成员

        public void AddDataReceived(CbGeneric<IPEndPoint, byte[]> handler)
        {
            this.DataReceived += handler;
        }

        public void RemoveDataReceived(CbGeneric<IPEndPoint, byte[]> handler)
        {
            this.DataReceived -= handler;
        }

        public string GetLocalName()
        {
            return this.localName;
        }

        public void Initialize()
        {
        }

        /// <summary>
        /// Oversized buffers throw. A target with no outbound session is silently dropped, because
        /// that session only exists after the peer's acknowledgement (type 1) has arrived.
        /// </summary>
        public void Send(byte[] buffer, IPEndPoint target)
        {
            if (buffer.Length > maxUdpDataUnitLenth)
            {
                throw new Exception("UDP Datagram's length must <= 8KB .");
            }

            ReliableOutSession outSession = this.outSessionDict.Get(target);
            if (outSession == null)
            {
                return;
            }

            outSession.Send(buffer);
        }

        /// <summary>
        /// Behaves exactly like Send and has no separate fire-and-forget path.
        /// </summary>
        public void Post(byte[] buffer, IPEndPoint target)
        {
            this.Send(buffer, target);
        }

        public List<OutUdpSessionState> GetOutUdpSessionStates()
        {
            List<OutUdpSessionState> list = new List<OutUdpSessionState>();
            foreach (ReliableOutSession outSession in this.outSessionDict.GetAll())
            {
                list.Add(outSession.GetSessionState());
            }
            return list;
        }

        public List<InUdpSessionState> GetInUdpSessionStates()
        {
            List<InUdpSessionState> list = new List<InUdpSessionState>();
            foreach (ReliableUdpSession inSession in this.inSessionDict.GetAll())
            {
                list.Add(inSession.GetSessionState());
            }
            return list;
        }

        public OutUdpSessionState GetOutUdpSessionState(IPEndPoint remoteTarget)
        {
            ReliableOutSession session = this.outSessionDict.Get(remoteTarget);

            return session == null ? null : session.GetSessionState();
        }

        /// <summary>
        /// An endpoint counts as open only when it has an outbound session and that session answers
        /// true to IsResendReady(1). An inbound session alone returns false.
        /// </summary>
        public bool IsSessionOpen(IPEndPoint outRemoteEndPoint)
        {
            ReliableOutSession session = this.outSessionDict.Get(outRemoteEndPoint);
            if (session == null)
            {
                return false;
            }

            return session.IsResendReady(1);
        }

        public void Dispose()
        {
            //此方法可以被多次调用
            while (true)
            {
                // The loop runs once. Setting the flag first makes each polling thread exit at its
                // next loop check, although a pass already under way may still finish while the
                // close datagrams go out.
                isDisposed = true;//对应的线程会退出
                break;
            }

            //通知对方关闭会话，使对方及时知道
            foreach (ReliableUdpSession session in this.inSessionDict.GetAll())
            {
                // Each peer gets a close datagram and is removed from the lifecycle by its token
                // for inbound sessions or its key for outbound ones. An endpoint that has both
                // kinds of session receives two close datagrams.
                this.SendCloseDatagram(session.GetRemoteEndPoint());
                this.sessionLifecycle.RemoveSession(session.GetSessionToken());
            }
            foreach (ReliableOutSession session in this.outSessionDict.GetAll())
            {
                this.SendCloseDatagram(session.GetRemoteEndPoint());
                this.sessionLifecycle.RemoveSession(session.GetSessionKey());
            }

            // The channel is disposed last so that the close datagrams above are sent through it
            // first.
            udpClient.Dispose();
        }

        #region 会话管理

        /// <summary>
        /// 关闭与指定终结点的远程会话
        /// </summary>
        /// <param name="outRemoteEndPoint"></param>
        public void CloseSession(IPEndPoint outRemoteEndPoint)
        {
            // The outbound session is closed before the inbound one for the same endpoint. Each
            // close raises its own UdpSessionClosed, so subscribers can see two events for one
            // peer.
            ReliableOutSession session = this.outSessionDict.Get(outRemoteEndPoint);
            if (session != null)
            {
                session.Close(SessionClosedCause.ActiveClose, false);
                this.RaiseUdpSessionClosed(session, SessionClosedCause.ActiveClose);
            }

            ReliableUdpSession inSession = this.inSessionDict.Get(outRemoteEndPoint);
            if (inSession == null)
            {
                return;
            }
            inSession.Close(SessionClosedCause.ActiveClose, false);
            this.RaiseUdpSessionClosed(inSession, SessionClosedCause.ActiveClose);
        }

        /// <summary>
        /// 关闭所有会话
        /// </summary>
        public void CloseAllSessions()
        {
            // Each outbound session is closed and reported before any inbound one, using the same
            // cause as CloseSession.
            foreach (ReliableOutSession outSession in this.outSessionDict.GetAllReadonly())
            {
                outSession.Close(SessionClosedCause.ActiveClose, false);
                this.RaiseUdpSessionClosed(outSession, SessionClosedCause.ActiveClose);
            }

            foreach (ReliableUdpSession inSession in this.inSessionDict.GetAllReadonly())
            {
                inSession.Close(SessionClosedCause.ActiveClose, false);
                this.RaiseUdpSessionClosed(inSession, SessionClosedCause.ActiveClose);
            }

            // Clearing both dictionaries afterwards leaves no session stored once this returns,
            // whatever RaiseUdpSessionClosed removed along the way.
            this.inSessionDict.Clear();
            this.outSessionDict.Clear();
        }

        /// <summary>
        /// The connection packet, built from the local name and the target, goes straight to the
        /// channel without passing through any session.
        /// </summary>
        public void SendPing(IPEndPoint target)
        {
            Packet packet = Packet.CreateConnection(this.localName, target);
            byte[] datagram = packet.ToBytes();
            this.udpClient.Send(datagram, target);
        }

        public void AcceptInSession(byte srcSessionId, string srcNodeId, IPEndPoint remoteTarget, AgileIPE srcPublicUdpIpe)
        {
            ReliableUdpSession session = this.inSessionDict.Get(remoteTarget);
            if (session != null)//重复的指令
            {
                // A request that repeats the stored session ID is ignored. A different ID closes
                // the old session with DestIdentityChanged and falls through to create a new one.
                // For example, with session 3 stored, a request for 3 returns at once, while a
                // request for 4 closes session 3 and opens session 4.
                if (session.GetState() != srcSessionId)//目标方的会话ID变化了。只可能是目标方先销毁了会话
                {
                    session.Close(SessionClosedCause.DestIdentityChanged, false);
                    RaiseUdpSessionClosed(session, SessionClosedCause.DestIdentityChanged);
                }
                else
                {
                    return;
                }
            }

            session = new ReliableUdpSession(this.udpClient, srcSessionId, remoteTarget, srcNodeId, this.myInstanceCode);
            // The processing flag is true only if an outbound session already exists.
            // OpenOutSession sets it later in the other case, so the result is the same whichever
            // of type 0 and type 1 arrives first.
            session.SetProcessing(this.outSessionDict.Get(remoteTarget) != null);
            //将上报数据包的事件传到本层来
            session.AddDataReceived(new CbGeneric<IUdpSession, byte[]>(session_DataReceived));
            session.AddSessionClosed(new CbGeneric<IUdpSession, SessionClosedCause>(session_SessionClosed));
            // The session is stored before the opened event and the reply, so handlers and any
            // quick answer from the peer can find it by endpoint.
            this.inSessionDict.Add(remoteTarget, session);

            this.eventTrigger.Action<IUdpSession>(SessionOpenedEventName, this.UdpSessionOpened, session);

            // The reply is a text packet carrying the local name, and it is sent only when a new
            // session is created. Duplicate requests returned above get no reply.
            byte[] datagram = Packet.CreateFromText(this.localName).ToBytes();
            udpClient.Send(datagram, remoteTarget);

            // The lifecycle learns the peer's node ID and its reported public UDP endpoint.
            this.sessionLifecycle.NotifySessionAccepted(srcNodeId, srcPublicUdpIpe, this.localName);
        }

        #endregion

        #region 发送与接收的入口方法

        //通过轮询方式检查各会话的反馈、心跳与保活
        private void CheckingVacancyEntrance()
        {
            // Each pass sleeps 100 ms. Because count starts at 0 and checkSpan is 50, the first
            // pass and every 50th after it (about every 5 s plus processing time) also run
            // keep-alive, feedback-timeout and heartbeat checks. Passes 0, 50 and 100 run them,
            // for example, and pass 49 does not.
            int count = 0;
            int checkSpan = 50;

            while (!isDisposed)
            {
                try
                {
                    Thread.Sleep(100);

                    foreach (ReliableUdpSession inSession in inSessionDict.GetAllReadonly())
                    {
                        FeedbackVacancyBody vacancyBody = inSession.BuildFeedbackVacancy();
                        if (vacancyBody != null)
                        {
                            // Vacancy feedback is sent through the lifecycle rather than straight
                            // over the channel. A null body means the session has nothing to
                            // report on this pass.
                            this.sessionLifecycle.SendFeedback(inSession.GetRemoteEndPoint(), vacancyBody);
                        }
                    }

                    if (count % checkSpan == 0)
                    {
                        foreach (ReliableOutSession outSession in outSessionDict.GetAllReadonly())
                        {
                            outSession.SendKeepAlive();
                            outSession.CheckFeedbackTimeout();
                        }

                        foreach (ReliableUdpSession inSession in inSessionDict.GetAllReadonly())
                        {
                            inSession.CheckHeartBeat();
                        }
                    }
                    count++;
                }
                catch (System.Exception ee)
                {
                    // The exception is logged and the loop continues on its next pass. Any
                    // sessions not reached in the failed pass are skipped until then.
                    myLogger.Log(ee, ConstAmongUdpManager.CHECKING_VACANEY_ENTRANCE_ERROR, ESBasic.Loggers.ErrorLevel.Standard);
                }
            }
        }

        private void SendingEntrance()
        {
            // Each pass sleeps 10 ms and passes 10 to HandleFeedbackTick. Every 10th pass (pass 0,
            // 10, 20 and so on, about 100 ms apart) calls CheckResendTimeouts with 100, so each
            // argument equals the nominal interval between its calls.
            int count = 0;
            int checkSpan = 10;

            while (!isDisposed)
            {
                try
                {
                    Thread.Sleep(10);

                    foreach (ReliableUdpSession inSession in inSessionDict.GetAllReadonly())
                    {
                        inSession.HandleFeedbackTick(10);
                    }

                    if (count % checkSpan == 0)
                    {
                        //重发有可能出错的数据包
                        foreach (ReliableOutSession outSession in outSessionDict.GetAllReadonly())
                        {
                            outSession.CheckResendTimeouts(100);
                        }
                    }
                    count++;
                }
                catch (System.Exception ee)
                {
                    // As in the other loop, the exception is logged and polling continues.
                    myLogger.Log(ee, ConstAmongUdpManager.SENDING_ENTRANCE_ERROR, ESBasic.Loggers.ErrorLevel.Standard);
                }
            }

        }

        private void session_DataReceived(IUdpSession session, byte[] data)
        {
            // The event is null when nothing is subscribed, and the data is then dropped.
            if (null == this.DataReceived)
            {
                return;
            }

            this.DataReceived(session.GetRemoteEndPoint(), data);
        }

        private void session_SessionClosed(IUdpSession session, SessionClosedCause cause)
        {
            this.RaiseUdpSessionClosed(session, cause);
        }

        //最底层的接收入口。在多个线程中接收。收到字节数据，可以建立新的InSession。
        private void OnReceivedBytes(IPEndPoint remoteEndPoint, byte[] bytes)
        {
            try
            {
                // A datagram whose header cannot be parsed returns null here and is ignored.
                MessageHeader header = MessageHeader.Parse(bytes);
                if (header == null)
                {
                    return;
                }

                // Message types without a case, such as 3, fall out of the switch and are ignored.
                switch (header.GetMessageType())
                {
                    //处理连接请求，建立入连会话
                    case 0:
                        DataPacket dataPacket = DataPacket.Parse(bytes, HeaderLength, header.GetBodyLength());
                        AcceptInSession(header.GetSessionId(), dataPacket.GetSourceNodeId(), remoteEndPoint, new AgileIPE(dataPacket.GetPublicIp(), dataPacket.GetPublicPort()));
                        break;
                    //对方已确认，建立外连会话
                    case 1:
                        AckPacket ackPacket = AckPacket.Parse(bytes, HeaderLength, header.GetBodyLength());
                        OpenOutSession(remoteEndPoint, ackPacket.GetNodeId());
                        break;
                    case 2:
                        // A NAK is queued only when the inbound session's state equals the
                        // header's session ID, so packets meant for a replaced session are
                        // ignored.
                        ReliableUdpSession inSession = this.inSessionDict.Get(remoteEndPoint);
                        if (inSession == null || inSession.GetState() != header.GetSessionId())//ID不匹配
                        {
                            break;
                        }

                        NakPacket nakPacket = NakPacket.Parse(bytes, HeaderLength, header.GetBodyLength());
                        inSession.EnqueuePacket(nakPacket);
                        break;
                    //处理响应数据包
                    case 4:
                        FeedbackVacancyBody vacancyBody = FeedbackVacancyBody.Parse(bytes, HeaderLength, header.GetBodyLength());
                        // The body is parsed before the lookup, so feedback for an endpoint with
                        // no outbound session is parsed and then discarded.
                        ReliableOutSession outSession = this.outSessionDict.Get(remoteEndPoint);
                        if (outSession == null)
                        {
                            break;
                        }

                        outSession.ReceiveFeedback(vacancyBody, true);
                        break;
                    case 5:
                        // The close signal ends both directions with DestExit.
                        RemoteExit(remoteEndPoint);
                        break;
                    //心跳
                    case 6:
                        // The heartbeat only refreshes the inbound session's last-active time,
                        // which CheckHeartBeat in the 100 ms loop examines.
                        ReliableUdpSession heartBeatSession = this.inSessionDict.Get(remoteEndPoint);
                        if (heartBeatSession != null)
                        {
                            heartBeatSession.UpdateLastActiveTime();
                        }
                        break;
                    case 7:
                        // As with NAKs, the report is accepted only when the session ID matches
                        // the stored inbound session.
                        ReliableUdpSession targetSession = this.inSessionDict.Get(remoteEndPoint);
                        if (targetSession == null || targetSession.GetState() != header.GetSessionId())//ID不匹配
                        {
                            break;
                        }

                        RawBodyMessage message = RawBodyMessage.ReadFrom(bytes, HeaderLength, header.GetBodyLength());
                        // The reported size is the body's total length plus 44, so a 1000-byte
                        // body reports 1044. The ushort cast keeps only the low 16 bits of the
                        // sum.
                        ushort datagramSize = (ushort)(44 + message.BodyTotalLength);
                        this.sessionLifecycle.ReportDatagramSize(targetSession.GetSessionToken(), datagramSize);
                        break;
                }
            }
            catch (System.Exception ee)
            {
                // Any parse or dispatch failure is logged and that datagram is dropped, while
                // later datagrams are still handled.
                myLogger.Log(ee, ConstAmongUdpManager.RECEIVE_DATAGRM_ERROR, ESBasic.Loggers.ErrorLevel.Standard);
            }
        }

        private void UpdateSessionMtu(IPEndPoint target, string nodeId, ushort mtu)
        {
            // Only the outbound session for the endpoint gets the new MTU. If there is none,
            // nothing happens.
            ReliableOutSession outSession = this.outSessionDict.Get(target);
            if (outSession != null)
            {
                outSession.UpdateMtu(mtu);
            }
        }

        /// <summary>
        /// 收到关闭信令
        /// </summary>
        private void RemoteExit(IPEndPoint srcUdpTarget)//对方离开
        {
            // This follows the same order as CloseSession, outbound first and then inbound, but
            // with cause DestExit. Each session closed raises its own event.
            ReliableOutSession outSession = this.outSessionDict.Get(srcUdpTarget);
            if (outSession != null)
            {
                outSession.Close(SessionClosedCause.DestExit, false);
                this.RaiseUdpSessionClosed(outSession, SessionClosedCause.DestExit);
            }

            ReliableUdpSession inSession = this.inSessionDict.Get(srcUdpTarget);
            if (inSession == null)
            {
                return;
            }

            inSession.Close(SessionClosedCause.DestExit, false);
            this.RaiseUdpSessionClosed(inSession, SessionClosedCause.DestExit);
        }

        /// <summary>
        /// 处理响应数据包
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleFeedbackVacancy(IPEndPoint target, FeedbackVacancyBody vacancyBody)
        {
            // This does the same as message type 4, except that it passes false instead of true to
            // ReceiveFeedback.
            ReliableOutSession outSession = this.outSessionDict.Get(target);
            if (outSession == null)
            {
                return;
            }

            //更新outSession的活动状态
            outSession.ReceiveFeedback(vacancyBody, false);

        }

        private void RequestOutSession(IPEndPoint target, string destNodeId)
        {
            // Delegates to OpenOutSession and adds no extra checks.
            this.OpenOutSession(target, destNodeId);
        }

        /// <summary>
        /// 新打开一个对外会话
        /// </summary>
        private void OpenOutSession(IPEndPoint target, string destNodeId)
        {
            // A repeated acknowledgement for an endpoint that already has an outbound session is
            // ignored, so retransmitted acknowledgements do not open duplicates.
            if (this.outSessionDict.Get(target) != null)//重复的确认
            {
                return;
            }

            ReliableOutSession outSession = new ReliableOutSession(this.udpClient, target, destNodeId, this.myInstanceCode);
            // Only the closed handler is attached. Data for this layer arrives from inbound
            // sessions through session_DataReceived.
            outSession.AddSessionClosed(new CbGeneric<IUdpSession, SessionClosedCause>(session_SessionClosed));
            this.outSessionDict.Add(target, outSession);

            ReliableUdpSession inSession = this.inSessionDict.Get(target);
            if (inSession != null)
            {
                // This is the other half of the flag set in AcceptInSession. It marks an existing
                // inbound session once its outbound partner exists.
                inSession.SetProcessing(true);
            }

            this.eventTrigger.Action<IUdpSession>(SessionOpenedEventName, this.UdpSessionOpened, outSession);
        }

        private void RaiseUdpSessionClosed(IUdpSession session, SessionClosedCause cause)
        {
            // IsSendReady decides the dictionary: true removes the endpoint's outbound entry and
            // false removes its inbound entry. Removal goes by endpoint, so it takes out whatever
            // session is currently stored under that key.
            if (session.IsSendReady())
            {
                this.outSessionDict.Remove(session.GetRemoteEndPoint());
            }
            else
            {
                this.inSessionDict.Remove(session.GetRemoteEndPoint());
            }

            // Handlers of session closed callbacks and manager-initiated closes both arrive here,
            // so UdpSessionClosed is the single notification point.
            this.eventTrigger.Action<IUdpSession, SessionClosedCause>(SessionClosedEventName, this.UdpSessionClosed, session, cause);
        }

        private void SendCloseDatagram(IPEndPoint target)
        {
            // The close datagram goes straight to the channel rather than through a session, so it
            // is sent once with no resend.
            Packet packet = Packet.CreateDefault();
            byte[] datagram = packet.ToBytes();
            this.udpClient.Send(datagram, target);
        }

        #endregion 发送与接收的入口方法
    }
}
