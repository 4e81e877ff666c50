/*
 * Sends data reliably over UDP to one remote endpoint: each buffer is split into numbered
 * fragments, and every sent datagram is kept until the peer's feedback reports it received.
 * SendBuffer runs the split under a send lock and blocks while too many packets are outstanding.
 * Feedback from the peer releases acknowledged packets and resends reported gaps. Tick, called
 * periodically from outside, resends the oldest outstanding datagram and every 10000 interval
 * units rescales resendTimeout. A background thread sends MTU probes, and SetMtu only ever raises
 * the fragment size.
 */
using System;
using System.Threading;

namespace ReliableUdp
{
    class ReliableOutSession : UdpSessionTypes.UdpSessionBase
    {
        /// <summary>
        /// 已发送但未被确认的数据流ID跨度上限，达到时暂停发送
        /// </summary>
        private int maxUnconfirmedSpan;
        /// <summary>
        /// 最大的BODY大小，这是为了将应用层传来的Packet进行拆分，这样MainSocket就可以进行发送了
        /// </summary>
        private int maxBodySize;
        /// <summary>
        /// 发送的数据流id
        /// </summary>
        private ulong currentStreamID;
        /// <summary>
        /// 用于锁定SendData
        /// </summary>
        private object sendLocker;
        /// <summary>
        /// 发送数据报的Socket
        /// </summary>
        private UdpSending.UdpSocket datagramSender;
        /// <summary>
        /// 每次接受Feedback时记录的 
        /// </summary>
        private SelneVex.Engine.Udp.Reliable.FeedbackVacancyBody lastFeedback;

        /// <summary>
        /// 已经发送、尚未被对方确认的数据包
        /// </summary>
        private VacancyRanges<App.Messaging2.SentPacket> sentPackets;

        /// <summary>
        /// 会话断开事件
        /// </summary>
        public event ESBasic.CbGeneric<UdpSessionTypes.UdpSessionBase, SelneVex.Engine.Udp.Reliable.SessionClosedCause> Closed;

        /// <summary>
        /// 连接是否关闭
        /// </summary>
        private volatile bool isClosing;
        /// <summary>
        /// 最近繁忙的时间
        /// </summary>
        private System.DateTime lastBusyTime;
        /// <summary>
        /// 远程IPEndPoint
        /// </summary>
        private System.Net.IPEndPoint remoteEndPoint;
        /// <summary>
        /// Returned unchanged by both GetSessionId and SessionKey.
        /// </summary>
        private string sessionKey;
        /// <summary>
        /// Starts as the constructor's resendInterval and is rescaled by AdjustWindow. CanResend
        /// also compares the number of outstanding packets against it, so it limits how many
        /// packets may be unacknowledged.
        /// </summary>
        private int resendTimeout;
        /// <summary>
        /// Counts retransmissions only, from Tick and ResendVacancies. First-time sends in
        /// SendPacket do not increment it.
        /// </summary>
        private uint sentCount;
        private bool feedbackReceived;
        /// <summary>
        /// Set at construction and on every OnFeedback call, even for feedback that is then
        /// ignored. CheckFeedbackTimeout measures silence from it.
        /// </summary>
        private System.DateTime lastFeedbackTime;
        /// <summary>
        /// Starts at 0, so the constructor's first SetMtu call always applies. After that it can
        /// only grow.
        /// </summary>
        private ushort mtu;
        /// <summary>
        /// Accumulates Tick intervals until the 10000 threshold triggers AdjustWindow.
        /// </summary>
        private int elapsedTicks;
        /// <summary>
        /// Snapshot of sentCount at the start of the current cycle, so AdjustWindow can compute
        /// retransmissions per cycle.
        /// </summary>
        private ulong sentCountAtCycleStart;
        /// <summary>
        /// First-time datagrams sent in the current cycle, incremented in SendPacket and reset by
        /// Tick.
        /// </summary>
        private int sentInCycle;
        /// <summary>
        /// 记录观察到的所有丢失的StreamID，这样下次收到Feedback时进行补充发送
        /// </summary>
        private ESBasic.Collections.SortedArray<ulong> resentIDs;
        /// <summary>
        /// Collects the IDs resent during one ResendVacancies call, then is swapped with resentIDs
        /// and cleared for reuse.
        /// </summary>
        private ESBasic.Collections.SortedArray<ulong> pendingResendIDs;
        /// <summary>
        /// Guards the release and resend of stored packets and the swap of the two ID sets in
        /// ResendVacancies.
        /// </summary>
        private object resendLocker;

        /// <summary>
        /// Starts at the smallest MTU with resendInterval as resend timeout and probes the larger
        /// MTUs in the background.
        /// </summary>
        public ReliableOutSession(UdpSending.UdpSocket datagramSender, System.Net.IPEndPoint remoteEndPoint, string sessionKey, int resendInterval)
        {
            this.datagramSender = datagramSender;
            this.remoteEndPoint = remoteEndPoint;
            this.sessionKey = sessionKey;
            this.resendTimeout = resendInterval;
            this.maxUnconfirmedSpan = 1000;
            this.sendLocker = new object();
            this.resendLocker = new object();
            // Its capacity equals maxUnconfirmedSpan, so IsFull in CanResend and the ID-span test
            // in MustWait work against the same limit of 1000.
            this.sentPackets = new VacancyRanges<App.Messaging2.SentPacket>(this.maxUnconfirmedSpan);
            this.resentIDs = new ESBasic.Collections.SortedArray<ulong>();
            this.pendingResendIDs = new ESBasic.Collections.SortedArray<ulong>();
            this.lastFeedback = new SelneVex.Engine.Udp.Reliable.FeedbackVacancyBody(0, 0, null);
            this.lastFeedbackTime = DateTime.Now;
            this.lastBusyTime = DateTime.Now;
            // The send path needs maxBodySize to be set before any SendBuffer call, so the
            // smallest MTU is applied here synchronously.
            this.SetMtu(SelneVex.Engine.Udp.Enhanced.MTUs.MTUValueArrayInAscOrder[0]);
            // Probing sleeps between sends, so it runs on a background thread. That thread does
            // not keep the process alive.
            new Thread(new ThreadStart(this.ProbeMtuSafely)) { IsBackground = true }.Start();
        }

        private void ProbeMtuSafely()
        {
            try
            {
                this.ProbeMtu();
            }
            catch (Exception)
            {
                // A size the path cannot carry fails to send; the MTU stays at the last answered one.
            }
        }

        /// <summary>
        /// Always true: this is the outbound side; closing state is reported through IsClosing.
        /// </summary>
        public bool IsOpen()
        {
            return true;
        }

        public System.Net.IPEndPoint GetRemoteEndPoint()
        {
            return this.remoteEndPoint;
        }

        public string GetSessionId()
        {
            return this.sessionKey;
        }

        public void AddClosedHandler(ESBasic.CbGeneric<UdpSessionTypes.UdpSessionBase, SelneVex.Engine.Udp.Reliable.SessionClosedCause> handler)
        {
            this.Closed += handler;
        }

        public void RemoveClosedHandler(ESBasic.CbGeneric<UdpSessionTypes.UdpSessionBase, SelneVex.Engine.Udp.Reliable.SessionClosedCause> handler)
        {
            this.Closed -= handler;
        }

        public bool IsClosing
        {
            get { return this.isClosing; }
        }

        public System.DateTime LastBusyTime
        {
            get { return this.lastBusyTime; }
        }

        public System.Net.IPEndPoint RemoteEndPoint
        {
            get { return this.remoteEndPoint; }
        }

        public string SessionKey
        {
            get { return this.sessionKey; }
        }

        public int ResendTimeout
        {
            get { return this.resendTimeout; }
        }

        public uint SentCount
        {
            get { return this.sentCount; }
        }

        public bool FeedbackReceived
        {
            get { return this.feedbackReceived; }
        }

        public System.DateTime LastFeedbackTime
        {
            get { return this.lastFeedbackTime; }
        }

        public ushort Mtu
        {
            get { return this.mtu; }
        }

        /// <summary>
        /// 会话关闭
        /// </summary>
        /// <param name="cause"></param>
        /// <param name="raiseEvent"></param>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Close(SelneVex.Engine.Udp.Reliable.SessionClosedCause cause, bool raiseEvent)
        {
            // Close is idempotent: only the first call sets isClosing and may raise Closed. Once
            // set, SendBuffer, SendFragment and Tick all return early, and nothing clears the
            // flag.
            if (this.isClosing)
            {
                return;
            }
            this.isClosing = true;
            if (raiseEvent && this.Closed != null)
            {
                this.Closed(this, cause);
            }
        }

        /// <summary>
        /// 发送数据
        /// </summary>
        /// <param name="data"></param>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void SendBuffer(byte[] data)
        {
            if (this.isClosing)
            {
                return;
            }
            object obj = this.sendLocker;
            // SetMtu takes the same lock, so maxBodySize cannot change between the fragments of
            // one buffer, and stream IDs stay consecutive within a buffer.
            lock (obj)
            {
                this.SendFragments(data);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void SendFragments(byte[] data)
        {
            // A buffer that fits, including an empty one, goes out as a single Whole fragment.
            if (data.Length <= this.maxBodySize)
            {
                this.SendFragment(data, 0, data.Length, Protocol.Framing.FragmentMode.Whole);
                return;
            }
            // Fragment count is the length divided by maxBodySize, rounded up. For 2500 bytes with
            // maxBodySize 1000 this gives 3: First at offset 0 (1000 bytes), Middle at 1000 (1000
            // bytes), and Last at 2000 with the remaining 500.
            int num = (data.Length / this.maxBodySize) + ((data.Length % this.maxBodySize) == 0 ? 0 : 1);
            for (int i = 0; i < num; i++)
            {
                if (i == 0)
                {
                    this.SendFragment(data, i * this.maxBodySize, this.maxBodySize, Protocol.Framing.FragmentMode.First);
                }
                else
                {
                    Protocol.Framing.FragmentMode mode = Protocol.Framing.FragmentMode.Middle;
                    if (i == (num - 1))
                    {
                        this.SendFragment(data, i * this.maxBodySize, data.Length - (i * this.maxBodySize), Protocol.Framing.FragmentMode.Last);
                    }
                    else
                    {
                        this.SendFragment(data, i * this.maxBodySize, this.maxBodySize, mode);
                    }
                }
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void SendFragment(byte[] data, int offset, int count, Protocol.Framing.FragmentMode mode)
        {
            if (this.isClosing)
            {
                return;
            }
            // Blocks the sender, polling every 2 ms, until the window has room. Each wait marks
            // the session busy, and a Close during the wait ends it without sending.
            while (this.MustWait(1))
            {
                this.lastBusyTime = DateTime.Now;
                Thread.Sleep(2);
                if (this.isClosing)
                {
                    return;
                }
            }
            // Before any fragment has been numbered, a Middle or Last fragment is dropped rather
            // than sent.
            if (this.currentStreamID == 0 && (mode == Protocol.Framing.FragmentMode.Middle || mode == Protocol.Framing.FragmentMode.Last))
            {
                return;
            }
            // Stream IDs start at 1 and each fragment takes the next one. The ID is consumed even
            // if the send below throws.
            this.currentStreamID += 1;
            try
            {
                this.SendPacket(this.currentStreamID, data, offset, count, mode);
            }
            catch (Exception)
            {
                // Any send exception ends the session with SocketException as the cause and raises
                // Closed.
                this.Close(SelneVex.Engine.Udp.Reliable.SessionClosedCause.SocketException, true);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool MustWait(int count)
        {
            // Waiting is required when CanResend reports too many outstanding packets, or when
            // sending would stretch the span past the receiver's lowest cached ID.
            if (this.CanResend(count))
            {
                return true;
            }
            // Example: currentStreamID 1500 and MinIDInReceivedCache 501 give 1500 + 1 - 501 =
            // 1000, which reaches maxUnconfirmedSpan and forces a wait.
            return (ulong)((long)this.currentStreamID + count - (long)this.lastFeedback.MinIDInReceivedCache) >= (ulong)this.maxUnconfirmedSpan;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool CanResend(int count)
        {
            // Compares the stored packet count with resendTimeout. While resendTimeout is 20, the
            // twenty-first outstanding packet makes senders wait.
            return ((this.sentPackets.Count() >= this.resendTimeout) || this.sentPackets.IsFull(count));
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void SendPacket(ulong streamID, byte[] data, int offset, int count, Protocol.Framing.FragmentMode mode)
        {
            ESBasic.DataBuffer buffer = new ESBasic.DataBuffer(data, offset, count);
            DataPacket packet = DataPacket.CreateData(streamID, buffer, mode);
            byte[] datagram = packet.ToBytes();
            // The datagram is stored before it is sent, so a send that throws still leaves it
            // available for Tick and feedback-driven resends.
            this.sentPackets.Add(streamID, new App.Messaging2.SentPacket(datagram, streamID));
            this.datagramSender.Send(datagram, this.remoteEndPoint);
            // Feeds AdjustWindow's ratio of new sends to retransmissions.
            this.sentInCycle += 1;
        }

        /// <summary>
        /// 依次按各MTU值发送探测包
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void ProbeMtu()
        {
            // Each MTU value in ascending order gets two probes, 400 ms and then 100 ms apart. An
            // exception from a send stops the loop in ProbeMtuSafely.
            for (int i = 0; ((i < SelneVex.Engine.Udp.Enhanced.MTUs.MTUValueArrayInAscOrder.Length)); i++)
            {
                ushort num2 = SelneVex.Engine.Udp.Enhanced.MTUs.MTUValueArrayInAscOrder[i];
                Thread.Sleep(400);
                this.SendProbe(num2);
                Thread.Sleep(100);
                this.SendProbe(num2);
            }
        }

        /// <summary>
        /// 发送指定MTU的探测包
        /// </summary>
        /// <param name="probeMtu"></param>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void SendProbe(ushort probeMtu)
        {
            // The probe payload size is the MTU minus 40 and 4, the same deduction SetMtu applies.
            // For example, 1500 gives 1456.
            byte[] datagram = DataPacket.CreateProbe((ushort)(probeMtu - 40 - 4)).ToBytes();
            this.datagramSender.Send(datagram, this.remoteEndPoint);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void SetMtu(ushort newMtu)
        {
            object obj = this.sendLocker;
            lock (obj)
            {
                // Smaller or equal values are ignored, so answers arriving late or out of order
                // cannot shrink the MTU.
                if (newMtu <= this.mtu)
                {
                    return;
                }
                this.mtu = newMtu;
                // Example: mtu 1500 leaves 1456 bytes, and subtracting HeaderLength gives the body
                // size used to split buffers.
                this.maxBodySize = (this.mtu - 40 - 4) - Protocol.Framing.PacketLimits.HeaderLength;
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Tick(int interval)
        {
            if (this.isClosing)
            {
                return;
            }
            // Each tick retransmits only the single oldest unacknowledged datagram, and counts it
            // in sentCount.
            App.Messaging2.SentPacket oldest = this.sentPackets.GetOldest();
            if (oldest != null)
            {
                TimeSpan span = (DateTime.Now - oldest.Timestamp());
                // A packet still unacknowledged 30 seconds after its timestamp ends the session
                // with ResendTimeout.
                if (span.TotalSeconds > 30.0)
                {
                    this.Close(SelneVex.Engine.Udp.Reliable.SessionClosedCause.ResendTimeout, true);
                    return;
                }
                this.datagramSender.Send(oldest.Payload(), this.remoteEndPoint);
                this.sentCount += 1;
            }
            this.elapsedTicks += interval;
            // Window adjustment runs once accumulated intervals reach 10000. The cycle counters
            // are then reset so the next cycle is measured from zero.
            if (this.elapsedTicks < 10000)
            {
                return;
            }
            this.AdjustWindow();
            this.elapsedTicks = 0;
            this.sentCountAtCycleStart = this.sentCount;
            this.sentInCycle = 0;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void AdjustWindow()
        {
            // Retransmissions made in this cycle. A cycle with no new sends and no retransmissions
            // leaves resendTimeout unscaled.
            int num = (int)(this.sentCount - this.sentCountAtCycleStart);
            if (!(this.sentInCycle == 0 && num == 0))
            {
                if (this.sentInCycle == 0)
                {
                    // Only retransmissions and no new data: the value shrinks by a factor of 0.8.
                    // For example, 100 becomes 80.
                    this.resendTimeout = (int)(this.resendTimeout * 0.8);
                }
                else if (num == 0)
                {
                    // New data with no retransmissions: the value grows by a factor of 1.2. For
                    // example, 50 becomes 60.
                    this.resendTimeout = (int)(this.resendTimeout * 1.2);
                }
                else
                {
                    // New sends divided by twice the retransmissions, clamped to between 0.9 and
                    // 1.2. For example, 300 sends and 100 retransmissions give 1.5, which is
                    // clamped to 1.2, while 100 and 100 give 0.5, which becomes 0.9.
                    float ratio = ((float)this.sentInCycle) / ((float)(num * 2));
                    if (ratio < 0.9)
                    {
                        ratio = 0.9f;
                    }
                    else if (ratio > 1.2)
                    {
                        ratio = 1.2f;
                    }
                    this.resendTimeout = (int)(this.resendTimeout * ratio);
                }
            }
            // After any scaling the value is held between 20 and 200.
            if (this.resendTimeout > 200)
            {
                this.resendTimeout = 200;
            }
            if (this.resendTimeout < 20)
            {
                this.resendTimeout = 20;
            }
            int minimum = 100;
            // When the MTU is 4352 or larger, the lower bound is raised to 100.
            if (this.mtu >= 4352 && this.resendTimeout < minimum)
            {
                this.resendTimeout = minimum;
            }
        }

        /// <summary>
        /// 收到Feedback时处理
        /// </summary>
        /// <param name="feedback"></param>
        /// <param name="received"></param>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void OnFeedback(SelneVex.Engine.Udp.Reliable.FeedbackVacancyBody feedback, bool received)
        {
            this.lastFeedbackTime = DateTime.Now;
            if (received)
            {
                this.feedbackReceived = true;
            }
            // Feedback whose MinIDInReceivedCache is lower than the last accepted one is ignored,
            // so stale feedback cannot move the window back. An equal value is accepted. Storing
            // it here also updates the span used by MustWait.
            if (feedback.MinIDInReceivedCache >= this.lastFeedback.MinIDInReceivedCache)
            {
                this.lastFeedback = feedback;
                this.ResendVacancies(feedback.MinIDInReceivedCache, feedback.MaxIDInReceivedCache, feedback.VacancyIDArray);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void ResendVacancies(ulong minID, ulong maxID, ulong[] vacancyIDs)
        {
            // Only the entries up to maxID are released here. IDs above maxID stay stored.
            if (vacancyIDs.Length == 0)
            {
                lock (this.resendLocker)
                {
                    // No gaps: everything up to the maximum received ID is released.
                    this.sentPackets.RemoveUpTo(maxID);
                }
                return;
            }
            lock (this.resendLocker)
            {
                for (int i = 0; i < vacancyIDs.Length; i++)
                {
                    ulong id = vacancyIDs[i];
                    if (i == 0)
                    {
                        // Everything below the first reported gap counts as received. For
                        // vacancies [5, 8], IDs up to 4 are released.
                        this.sentPackets.RemoveUpTo(id - 1L);
                    }
                    App.Messaging2.SentPacket packet = this.sentPackets.Get(id);
                    // A gap is resent only if its packet is still stored and it was not resent in
                    // the previous feedback round.
                    if (packet != null && !this.resentIDs.Contains(id))
                    {
                        this.datagramSender.Send(packet.Payload(), this.remoteEndPoint);
                        this.pendingResendIDs.Add(id);
                        this.sentCount += 1;
                    }
                    if (i < vacancyIDs.Length - 1)
                    {
                        // IDs strictly between two gaps are received. With [5, 8], IDs 6 and 7 are
                        // released. IDs after the last gap are not released here.
                        this.sentPackets.RemoveRange(id + 1L, vacancyIDs[i + 1] - 1L);
                    }
                }
                // The swap makes resentIDs hold only this round's resends. If gap 5 is reported
                // three times in a row, it is resent in the first round, skipped in the second,
                // and resent again in the third.
                ESBasic.Collections.SortedArray<ulong> previous = this.resentIDs;
                this.resentIDs = this.pendingResendIDs;
                this.pendingResendIDs = previous;
                this.pendingResendIDs.Clear();
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public SelneVex.Engine.Udp.Reliable.OutUdpSessionState GetSessionState()
        {
            ulong num2 = 0L;
            App.Messaging2.SentPacket oldest = this.sentPackets.GetOldest();
            if (oldest != null)
            {
                // The reported oldest ID is 0 when nothing is outstanding. Valid stream IDs start
                // at 1.
                num2 = oldest.MessageId();
            }
            return new SelneVex.Engine.Udp.Reliable.OutUdpSessionState(this.remoteEndPoint, this.sessionKey, this.lastBusyTime, this.resendTimeout, this.sentPackets.Count(), num2, (ulong)this.sentCount, this.currentStreamID, this.lastFeedback.MaxIDInReceivedCache, 0, this.mtu, 0L, 0L, 0L);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void CheckFeedbackTimeout()
        {
            TimeSpan span = (DateTime.Now - this.lastFeedbackTime);
            // Because lastFeedbackTime starts at construction time, a peer that never answers
            // closes the session after 30 seconds.
            if (span.TotalSeconds > 30.0)
            {
                this.Close(SelneVex.Engine.Udp.Reliable.SessionClosedCause.FeedbackTimeout, true);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void SendHeartbeat()
        {
            // Heartbeats are not stored in sentPackets, so they are never resent and do not count
            // toward sentCount.
            byte[] datagram = DataPacket.CreateHeartbeat().ToBytes();
            this.datagramSender.Send(datagram, this.remoteEndPoint);
        }
    }
}
