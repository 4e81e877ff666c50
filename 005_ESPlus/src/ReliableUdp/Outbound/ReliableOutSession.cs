/*
 * Sends data to one remote endpoint over UDP with sequence numbers, retransmission and a send
 * window that grows or shrinks. Send cuts each body into pieces no larger than the current body
 * length, numbers them from segmentID, stores each encoded packet in the resend queue and
 * transmits it, blocking while the window is full. ReceiveFeedback takes the peer's
 * acknowledgement state, removes acknowledged packets from the queue and resends newly reported
 * gaps. CheckResendTimeouts, given the milliseconds since its last call, resends the oldest queued
 * packet and retunes the window every 10 seconds; it and CheckFeedbackTimeout close the session
 * after 30 seconds without progress.
 */
using System;
using System.Threading;
using System.Net;
using ESBasic;
using ESBasic.Collections;
using SelneVex.Engine.Udp.Reliable;

namespace ReliableUdp.Outbound
{
    /// <summary>
    /// 可靠UDP的发送会话。
    /// </summary>
    internal class ReliableOutSession : IUdpSession
    {
        /// <summary>
        /// Cap on how far the next ID may run ahead of the lowest ID the peer still holds
        /// unreceived; IsWindowFull enforces it.
        /// </summary>
        private int maxPendingCount;
        private int mtuBodyLen;
        /// <summary>
        /// Last ID handed out; 0 means nothing has been numbered yet, so the first segment gets ID
        /// 1.
        /// </summary>
        private ulong segmentID;
        /// <summary>
        /// Serializes Send and UpdateMtu, so mtuBodyLen cannot change while a body is being split
        /// and fragments of one body get consecutive IDs.
        /// </summary>
        private object addBodyLocker;
        private UdpSocket sendSocket;
        /// <summary>
        /// Latest accepted acknowledgement state. It is read before any feedback arrives, so it
        /// must hold a body from the start.
        /// </summary>
        private FeedbackVacancyBody feedbackBody;
        private ResendQueue<ResendItem> sendBodyQueue;
        /// <summary>
        /// Volatile so the sleeping wait loop in AddRelSegment sees a Close made on another thread.
        /// </summary>
        private volatile bool isClosed;
        private DateTime createTime;
        private IPEndPoint remoteNodeIPE;
        private string sessionID;
        private int sendWindowSize;
        private uint resendCount;
        private bool isFeedbackReceived;
        private DateTime lastReceivedFeedbackTime;
        private ushort mtuValue;
        private int adjustElapsedMs;
        private ulong lastResendCount;
        private int sentCountInPeriod;
        /// <summary>
        /// IDs resent during the previous feedback round. The two counters are swapped after each
        /// round so a still-missing ID is not resent on every single feedback.
        /// </summary>
        private SortedArray<ulong> gapCounter;
        private SortedArray<ulong> newGapCounter;
        private object fbStateLocker;

        #region 回调定义
        private CbGeneric<IUdpSession, SessionClosedCause> sessionClosed;

        /// <summary>
        /// Lock-free add: the combined delegate is stored only if the field still holds the
        /// delegate it was built from, otherwise the loop retries with the newer value.
        /// </summary>
        public void AddSessionClosed(CbGeneric<IUdpSession, SessionClosedCause> handler)
        {
            CbGeneric<IUdpSession, SessionClosedCause> current = this.sessionClosed;
            CbGeneric<IUdpSession, SessionClosedCause> original;
            do
            {
                original = current;
                CbGeneric<IUdpSession, SessionClosedCause> combined = (CbGeneric<IUdpSession, SessionClosedCause>)Delegate.Combine(original, handler);
                current = Interlocked.CompareExchange(ref this.sessionClosed, combined, original);
            }
            while (!ReferenceEquals(current, original));
        }

        /// <summary>
        /// Same compare-and-swap loop as AddSessionClosed, using Delegate.Remove.
        /// </summary>
        public void RemoveSessionClosed(CbGeneric<IUdpSession, SessionClosedCause> handler)
        {
            CbGeneric<IUdpSession, SessionClosedCause> current = this.sessionClosed;
            CbGeneric<IUdpSession, SessionClosedCause> original;
            do
            {
                original = current;
                CbGeneric<IUdpSession, SessionClosedCause> remaining = (CbGeneric<IUdpSession, SessionClosedCause>)Delegate.Remove(original, handler);
                current = Interlocked.CompareExchange(ref this.sessionClosed, remaining, original);
            }
            while (!ReferenceEquals(current, original));
        }
        #endregion

        #region Property
        public bool IsSendReady()
        {
            return true;
        }

        /// <summary>
        /// 会话是否已经关闭
        /// </summary>
        public bool IsClosed()
        {
            return this.isClosed;
        }

        /// <summary>
        /// 会话创建时间
        /// </summary>
        public DateTime GetCreatedTime()
        {
            return this.createTime;
        }

        /// <summary>
        /// 会话对端节点的IP和Port
        /// </summary>
        public IPEndPoint GetRemoteEndPoint()
        {
            return this.remoteNodeIPE;
        }

        /// <summary>
        /// 会话ID
        /// </summary>
        public string GetSessionKey()
        {
            return this.sessionID;
        }

        /// <summary>
        /// 发送窗口大小。
        /// </summary>
        public int GetCongestionWindow()
        {
            return this.sendWindowSize;
        }

        /// <summary>
        /// 已经重发了的RelSegment的个数。
        /// </summary>
        public uint GetResendCount()
        {
            return this.resendCount;
        }

        public bool IsFeedbackReceived()
        {
            return this.isFeedbackReceived;
        }

        public DateTime GetLastFeedbackTime()
        {
            return this.lastReceivedFeedbackTime;
        }

        public ushort GetMtuSize()
        {
            return this.mtuValue;
        }
        #endregion


        /// <summary>
        /// 关闭会话。
        /// </summary>
        /// <param name="cause"></param>
        /// <param name="raiseCloseEvt">是否触发会话关闭事件。</param>
        public void Close(SessionClosedCause cause, bool raiseCloseEvt)
        {
            // After the first call sets the flag, every later call returns here, so handlers are
            // raised at most once per closing call that gets past this check.
            if (this.isClosed) return;
            this.isClosed = true;

            if (raiseCloseEvt && this.sessionClosed != null)
            {
                this.sessionClosed(this, cause);
            }
        }


        #region 添加待发送的Body
        /// <summary>
        /// 添加待发送body。
        /// </summary>
        /// <param name="data"></param>
        public void Send(byte[] data)
        {
            if (this.isClosed)
            {
                return;
            }
            // The lock is held for the whole body, including any time AddRelSegment sleeps waiting
            // for the window, so other senders and UpdateMtu wait too.
            lock (this.addBodyLocker)
            {
                this.AddBodyInner(data);
            }
        }

        private void AddBodyInner(byte[] data)
        {
            // A body exactly mtuBodyLen long still goes out as one NotDivided segment.
            if (data.Length > this.mtuBodyLen)
            {
                this.AddLongBody(data);
            }
            else //要添加的Body是短body
            {
                this.AddShortBody(data);
            }
        }

        /// <summary>
        /// 将MTU之外的长数据分包成RelSegment。
        /// </summary>
        /// <param name="data"></param>
        private void AddLongBody(byte[] data)
        {
            // Ceiling division. For example, with mtuBodyLen 1000 and 2500 bytes, count is 3:
            // bytes 0–999 as FirstRel, 1000–1999 as Middle, and 2000–2499 (len 500) as LastRel.
            // Because this path needs Length > mtuBodyLen, count is at least 2, so the LastRel
            // check never overwrites a lone FirstRel.
            int count = data.Length / this.mtuBodyLen + (data.Length % this.mtuBodyLen == 0 ? 0 : 1);
            for (int i = 0; i < count; i++)
            {
                FragmentKind ft = FragmentKind.Middle;

                if (i == 0)
                {
                    ft = FragmentKind.FirstRel;
                }

                if (i == count - 1)
                {
                    ft = FragmentKind.LastRel;
                }

                int len = i == count - 1 ? data.Length - i * this.mtuBodyLen : this.mtuBodyLen;
                this.AddRelSegment(data, i * this.mtuBodyLen, len, ft);
            }
        }

        /// <summary>
        /// 添加小于MTU大小的Rel body。
        /// </summary>
        /// <param name="data"></param>
        private void AddShortBody(byte[] data)
        {
            this.AddRelSegment(data, 0, data.Length, FragmentKind.NotDivided);
        }

        private void AddRelSegment(byte[] data, int startInd, int bodyLen, FragmentKind segType)
        {
            if (this.isClosed)
            {
                return;
            }

            // Polls every 2 ms until one more segment fits. Closing the session ends the wait
            // without sending.
            while (this.IsWindowFull(1))
            {
                Thread.Sleep(2);
                if (this.isClosed)
                {
                    return;
                }
            }

            // A Middle or LastRel fragment is dropped when no segment has ever been numbered.
            if (this.segmentID == 0 && (segType == FragmentKind.Middle || segType == FragmentKind.LastRel))
            {
                return;
            }

            // The ID is consumed before building. If building or sending throws, that ID is never
            // queued.
            this.segmentID++;

            try
            {
                this.BuildAndAddRelSegment(this.segmentID, data, startInd, bodyLen, segType);
            }
            catch (Exception)
            {
                // Any exception from building, queuing or sending closes the session with the
                // SocketException cause and raises the event.
                this.Close(SessionClosedCause.SocketException, true);
            }
        }

        /// <summary>
        /// 判断发送窗口是否已满：重发队列已满，或者本会话的ID与对方已接收的最小ID之间的包过多。
        /// </summary>
        private bool IsWindowFull(int count)
        {
            if (this.IsResendReady(count))
            {
                return true;
            }

            // Counts the IDs between the peer's lowest held ID and the would-be new ID. With
            // segmentID 500, count 1, MinIDInReceivedCache 100 and maxPendingCount 400, the span
            // is 401 and the window is full.
            return this.segmentID + (ulong)count - this.feedbackBody.MinIDInReceivedCache >= (ulong)this.maxPendingCount;
        }

        public bool IsResendReady(int count)
        {
            // Full either when the queue already holds sendWindowSize items or when the queue
            // reports it cannot take count more.
            return this.sendBodyQueue.GetCount() >= this.sendWindowSize || this.sendBodyQueue.IsOverCapacity(count);
        }

        /// <summary>
        /// 构建新的RelSegment，放入重发队列并发送出去。
        /// </summary>
        /// <param name="interiorID"></param>
        /// <param name="bodyData"></param>
        /// <param name="startInd"></param>
        /// <param name="bodyLen"></param>
        /// <param name="segType"></param>
        private void BuildAndAddRelSegment(ulong interiorID, byte[] bodyData, int startInd, int bodyLen, FragmentKind segType)
        {
            DataBuffer db = new DataBuffer(bodyData, startInd, bodyLen);

            Packet seg = Packet.CreateWithBuffer(interiorID, db, segType);
            byte[] temp_segmentData = seg.ToBytes();
            // The encoded bytes are queued under their ID before sending, so CheckResendTimeouts
            // and RemoveCompletedSegment can resend them later.
            this.sendBodyQueue.Add(interiorID, new ResendItem(temp_segmentData, interiorID));
            this.sendSocket.Send(temp_segmentData, this.remoteNodeIPE);
            // Feeds AdjustSendWindow; only first transmissions are counted here.
            this.sentCountInPeriod++;
        }
        #endregion


        #region MTU探测

        /// <summary>
        /// 依次发送各档MTU的探测包。
        /// </summary>
        private void ProbeMtu()
        {
            // Each size, smallest first, is probed twice, 400 ms and then 100 ms apart, so the
            // caller blocks about half a second per size.
            for (int i = 0; i < MTUs.MTUValueArrayInAscOrder.Length; i++)
            {
                ushort mtu = MTUs.MTUValueArrayInAscOrder[i];
                Thread.Sleep(400);
                this.SendMtuProbe(mtu);
                Thread.Sleep(100);
                this.SendMtuProbe(mtu);
            }
        }

        public void SendMtuProbe(ushort mtu)
        {
            // Subtracts the same 40 + 4 that UpdateMtu removes when it derives the body length.
            ushort length = (ushort)(mtu - 40 - 4);
            Packet seg = Packet.CreateWithLength(length);
            byte[] data = seg.ToBytes();
            this.sendSocket.Send(data, this.remoteNodeIPE);
        }

        public void UpdateMtu(ushort mtu)
        {
            lock (this.addBodyLocker)
            {
                // The MTU only ever rises. For example, mtu 1500 gives mtuBodyLen 1456 minus
                // NakPacket.HeaderLength; a later, smaller report is ignored.
                if (mtu > this.mtuValue)
                {
                    this.mtuValue = mtu;
                    this.mtuBodyLen = this.mtuValue - 40 - 4 - NakPacket.HeaderLength;
                }
            }
        }
        #endregion


        #region 重发与拥塞控制

        /// <summary>
        /// 重发队列中最早的包；超过30秒仍未被确认则关闭会话。每累计10秒调整一次发送窗口。
        /// </summary>
        public void CheckResendTimeouts(int elapsedMilliseconds)
        {
            if (this.isClosed)
            {
                return;
            }

            // Only the front item of the queue is resent per call. Its sent time decides the
            // 30-second timeout.
            ResendItem first = this.sendBodyQueue.GetFirst();
            if (first != null)
            {
                if ((DateTime.Now - first.GetSentTime()).TotalSeconds > 30)
                {
                    this.Close(SessionClosedCause.ResendTimeout, true);
                    return;
                }

                this.sendSocket.Send(first.GetData(), this.remoteNodeIPE);
                this.resendCount++;
            }

            this.adjustElapsedMs += elapsedMilliseconds;
            // The elapsed time of each call accumulates, so the window is retuned after at least
            // 10000 ms in total, and the period counters are then reset.
            if (this.adjustElapsedMs >= 10000)
            {
                this.AdjustSendWindow();
                this.adjustElapsedMs = 0;
                this.lastResendCount = this.resendCount;
                this.sentCountInPeriod = 0;
            }
        }

        /// <summary>
        /// 根据本周期内的发送数与重发数调整发送窗口，窗口限制在20到200之间。
        /// </summary>
        private void AdjustSendWindow()
        {
            // Resends since the last adjustment, from both the timer and gap handling.
            int resent = (int)(this.resendCount - this.lastResendCount);

            // When nothing was sent or resent in the period, the window keeps its size and only
            // the clamps below apply.
            if (!(this.sentCountInPeriod == 0 && resent == 0))
            {
                // Resends with no new sends shrink the window by 20%; for example, 100 becomes 80.
                if (this.sentCountInPeriod == 0)
                {
                    this.sendWindowSize = (int)(this.sendWindowSize * 0.8);
                }
                else if (resent == 0)
                {
                    this.sendWindowSize = (int)(this.sendWindowSize * 1.2);
                }
                else
                {
                    // Sent divided by twice resent, clamped to 0.9–1.2. For example, a window of
                    // 100 with 300 sent and 100 resent gives 1.5, clamped to 1.2, so 120; with 50
                    // sent and 100 resent it gives 0.25, clamped to 0.9, so 90.
                    float ratio = (float)this.sentCountInPeriod / (float)(resent * 2);
                    if (ratio < 0.9)
                    {
                        ratio = 0.9f;
                    }
                    if (ratio > 1.2)
                    {
                        ratio = 1.2f;
                    }
                    this.sendWindowSize = (int)(this.sendWindowSize * ratio);
                }
            }

            if (this.sendWindowSize > 200)
            {
                this.sendWindowSize = 200;
            }

            if (this.sendWindowSize < 20)
            {
                this.sendWindowSize = 20;
            }

            int minWindow = 100;
            // At MTU 4352 or more, the floor is raised from 20 to 100.
            if (this.mtuValue >= 4352 && this.sendWindowSize < minWindow)
            {
                this.sendWindowSize = minWindow;
            }
        }
        #endregion


        #region 接受FeedbackEventBody

        /// <summary>
        /// 应答回来的包。
        /// </summary>
        /// <param name="feedbackBody"></param>
        /// <param name="isElicit"></param>
        public void ReceiveFeedback(FeedbackVacancyBody feedbackBody, bool isElicit)
        {
            // Any feedback, even stale feedback, refreshes the time that CheckFeedbackTimeout
            // measures from.
            this.lastReceivedFeedbackTime = DateTime.Now;

            if (isElicit)
            {
                this.isFeedbackReceived = true;
            }

            // Feedback whose lowest held ID is behind the current one is treated as out of date
            // and is neither stored nor applied.
            if (feedbackBody.MinIDInReceivedCache >= this.feedbackBody.MinIDInReceivedCache)
            {
                this.feedbackBody = feedbackBody;

                //根据反馈情况来删除发送池里的数据。
                this.RemoveCompletedSegment(feedbackBody.MinIDInReceivedCache, feedbackBody.MaxIDInReceivedCache, feedbackBody.VacancyIDArray);
            }
        }

        /// <summary>
        /// 删除发送缓存中已被接收的body，同时对新出现的缺口进行重发。
        /// </summary>
        /// <param name="minID">已经应到到的ID</param>
        /// <param name="maxID"></param>
        /// <param name="idArray">有缺口的ID号</param>
        private void RemoveCompletedSegment(ulong minID, ulong maxID, UInt64[] idArray)
        {
            // No gaps means everything up to maxID has arrived.
            if (idArray.Length == 0)
            {
                lock (fbStateLocker)
                {
                    this.sendBodyQueue.RemoveUpTo(maxID);
                }
                return;
            }

            // The loop is walked in the order of idArray. For example, with gaps [5, 8] and maxID
            // 10, it removes up to 4, resends 5, removes 6–7, resends 8 and removes 9–10.
            lock (fbStateLocker)
            {
                int index = 0;
                while (true)
                {
                    if (index >= idArray.Length) break;
                    ulong id = idArray[index];
                    if (index == 0)
                    {
                        // Everything before the first gap has been received.
                        this.sendBodyQueue.RemoveUpTo(id - 1);
                    }

                    ResendItem bodyInfo = this.sendBodyQueue.Get(id);
                    // An ID resent last round is skipped and not recorded, so after the swap it is
                    // eligible again. A gap that persists is therefore resent on every other
                    // feedback.
                    if (bodyInfo != null && !this.gapCounter.Contains(id))//不存在，新的缺口
                    {
                        this.sendSocket.Send(bodyInfo.GetData(), this.remoteNodeIPE);
                        this.newGapCounter.Add(id);
                        this.resendCount++;
                    }

                    if (index < idArray.Length - 1)//两个缺口之间的包已被接收
                    {
                        this.sendBodyQueue.RemoveRange(id + 1, idArray[index + 1] - 1);
                    }
                    else
                    {
                        this.sendBodyQueue.RemoveRange(id + 1, maxID);
                    }
                    index++;
                }

                // Swaps the buffers instead of allocating: this round's resends become the skip
                // set for the next round, and the old set is emptied for reuse.
                SortedArray<ulong> temp = this.gapCounter;
                this.gapCounter = this.newGapCounter;
                this.newGapCounter = temp;
                this.newGapCounter.Clear();
            }
        }
        #endregion

        #region 输出图标数据
        public OutUdpSessionState GetSessionState()
        {
            // Reported as 0 when the resend queue is empty.
            ulong minID = 0;
            ResendItem first = this.sendBodyQueue.GetFirst();
            if (first != null)
            {
                minID = first.GetID();
            }
            OutUdpSessionState stat = new OutUdpSessionState(this.remoteNodeIPE, this.sessionID, this.createTime, this.sendWindowSize, this.sendBodyQueue.GetCount(), minID, (ulong)this.resendCount, this.segmentID, this.feedbackBody.MaxIDInReceivedCache, 0u, this.mtuValue, 0ul, 0ul, 0ul);

            return stat;
        }
        #endregion

        public void CheckFeedbackTimeout()
        {
            // Measured from the last call to ReceiveFeedback; beyond 30 seconds the session closes
            // with the FeedbackTimeout cause.
            double timeSpan = (DateTime.Now - this.lastReceivedFeedbackTime).TotalSeconds;
            if (timeSpan > 30)
            {
                this.Close(SessionClosedCause.FeedbackTimeout, true);
            }
        }

        /// <summary>
        /// NAT超时问题解决。防止长时间没有数据外发导致NAT会话被删除。
        /// </summary>
        public void SendKeepAlive()
        {
            // Not queued and not counted in sentCountInPeriod, so it is never resent and does not
            // affect the window.
            Packet seg = Packet.CreateSentinel();
            byte[] data = seg.ToBytes();
            this.sendSocket.Send(data, this.remoteNodeIPE);
        }

    }
}
