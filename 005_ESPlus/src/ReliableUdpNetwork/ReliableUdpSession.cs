/*
 * Reassembles packets that may arrive out of order into whole messages and reports gaps in the
 * received sequence back to the remote end. EnqueuePacket stores each packet in packetWindow by id
 * and calls DispatchReceived, which repeatedly calls ReadSegment to pull complete messages off the
 * window's head into the bounded receivedQueue, with one thread draining at a time. A periodic
 * caller drives HandleFeedbackTick, which sends the window's vacancy list over udpSocket and
 * retunes windowSize from two-second statistics; BuildFeedbackVacancy produces the same data
 * without sending it. CheckHeartBeat closes the session after 30 idle seconds, and Close raises
 * sessionClosed at most once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using ESBasic;
using ESBasic.Collections;
using SelneVex.Engine.Udp.Reliable;
using QueueDispatch;
using Channels;
using PacketType;
using EmbeddedTextCodec;

namespace ReliableUdpNetwork
{
    class ReliableUdpSession : IUdpSession
    {
        /// <summary>
        /// ReadSegment treats Peek as the packet at the head sequence and GetPacket(head + n) as
        /// the packets after it, so a missing head id blocks delivery of everything behind it.
        /// </summary>
        private PacketWindow<NakPacket> packetWindow;
        //底层接收数据包缓冲区
        private AsyncQueue<byte[]> receivedQueue;
        //传输窗口确认号
        private ulong ackSequence;
        /// <summary>
        /// Used only by SendFeedback, which always sends to remoteEndPoint.
        /// </summary>
        private UdpSocket udpSocket;

        /// <summary>
        /// Replaced atomically by AddDataReceived and RemoveDataReceived.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private CbGeneric<IUdpSession, byte[]> dataReceived;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private CbGeneric<IUdpSession, SessionClosedCause> sessionClosed;

        private byte state;
        //是否已经关闭了
        private volatile bool isClosed;
        private DateTime connectTime;
        private IPEndPoint remoteEndPoint;
        private string sessionToken;
        /// <summary>
        /// HandleFeedbackTick uses this as the accumulated-elapsed threshold between multi-vacancy
        /// feedback sends, and AdjustWindowSize keeps it within 10 to 1000.
        /// </summary>
        private int windowSize;
        /// <summary>
        /// Refreshed by EnqueuePacket and UpdateLastActiveTime; CheckHeartBeat closes the session
        /// once this is more than 30 seconds old.
        /// </summary>
        private DateTime lastActiveTime;
        /// <summary>
        /// While true, BuildFeedbackVacancy returns null without reading the window.
        /// </summary>
        private bool processing;
        /// <summary>
        /// Set and tested under dispatchLocker so only one thread runs the drain loop in
        /// DispatchReceived.
        /// </summary>
        private bool dispatching;
        private object dispatchLocker = new object();

        //统计数据用于动态调整WindowSize
        private int windowAdjustElapsed = 0;
        /// <summary>
        /// Accumulates tick time; at 2000 AdjustWindowSize runs and all statistics are reset.
        /// </summary>
        private int statisticsElapsed = 0;
        /// <summary>
        /// Vacancy ids sent since the last adjustment; their count divides vacancyCount in
        /// AdjustWindowSize.
        /// </summary>
        private SortedArray<ulong> vacancyIds = new SortedArray<ulong>();
        private int vacancyCount = 0;
        private int feedbackElapsed = 0;
        /// <summary>
        /// The single outstanding gap last reported, so the same gap is resent only after 2000
        /// accumulated elapsed.
        /// </summary>
        private ulong lastVacancyId;
        /// <summary>
        /// Consecutive BuildFeedbackVacancy calls that found exactly one vacancy.
        /// </summary>
        private volatile int repeatVacancyCount = 0;

        /// <summary>
        /// If another thread replaces the delegate between the read and the swap, CompareExchange
        /// returns that newer value and the loop retries with it, so no concurrent add or remove is
        /// lost.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddDataReceived(CbGeneric<IUdpSession, byte[]> a)
        {
            CbGeneric<IUdpSession, byte[]> b = this.dataReceived;
            CbGeneric<IUdpSession, byte[]> c;
            do
            {
                c = b;
                CbGeneric<IUdpSession, byte[]> d = (CbGeneric<IUdpSession, byte[]>)Delegate.Combine(c, a);
                b = Interlocked.CompareExchange(ref this.dataReceived, d, c);
            }
            while ((object)b != (object)c);
        }

        /// <summary>
        /// Same retry loop using Delegate.Remove; removing a handler that is not registered leaves
        /// the list unchanged.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveDataReceived(CbGeneric<IUdpSession, byte[]> a)
        {
            CbGeneric<IUdpSession, byte[]> b = this.dataReceived;
            CbGeneric<IUdpSession, byte[]> c;
            do
            {
                c = b;
                CbGeneric<IUdpSession, byte[]> d = (CbGeneric<IUdpSession, byte[]>)Delegate.Remove(c, a);
                b = Interlocked.CompareExchange(ref this.dataReceived, d, c);
            }
            while ((object)b != (object)c);
        }

        /// <summary>
        /// Same compare-exchange loop as AddDataReceived, for closed handlers.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddSessionClosed(CbGeneric<IUdpSession, SessionClosedCause> a)
        {
            CbGeneric<IUdpSession, SessionClosedCause> b = this.sessionClosed;
            CbGeneric<IUdpSession, SessionClosedCause> c;
            do
            {
                c = b;
                CbGeneric<IUdpSession, SessionClosedCause> d = (CbGeneric<IUdpSession, SessionClosedCause>)Delegate.Combine(c, a);
                b = Interlocked.CompareExchange(ref this.sessionClosed, d, c);
            }
            while ((object)b != (object)c);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveSessionClosed(CbGeneric<IUdpSession, SessionClosedCause> a)
        {
            CbGeneric<IUdpSession, SessionClosedCause> b = this.sessionClosed;
            CbGeneric<IUdpSession, SessionClosedCause> c;
            do
            {
                c = b;
                CbGeneric<IUdpSession, SessionClosedCause> d = (CbGeneric<IUdpSession, SessionClosedCause>)Delegate.Remove(c, a);
                b = Interlocked.CompareExchange(ref this.sessionClosed, d, c);
            }
            while ((object)b != (object)c);
        }

        /// <summary>
        /// Runs every registered handler synchronously on the calling thread; nothing happens when
        /// none are registered.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RaiseDataReceived(byte[] data)
        {
            if (this.dataReceived != null)
            {
                this.dataReceived((IUdpSession)this, data);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public byte GetState()
        {
            return this.state;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsServerSide()
        {
            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsClosed()
        {
            return this.isClosed;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public DateTime GetConnectTime()
        {
            return this.connectTime;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IPEndPoint GetRemoteEndPoint()
        {
            return this.remoteEndPoint;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetSessionToken()
        {
            return this.sessionToken;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetWindowSize()
        {
            return this.windowSize;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public DateTime GetLastActiveTime()
        {
            return this.lastActiveTime;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal bool GetProcessing()
        {
            return this.processing;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void SetProcessing(bool value)
        {
            this.processing = value;
        }

        /// <summary>
        /// Counts as activity for the heartbeat check. Dispatch is attempted only when the head id
        /// is present; packets stored beyond a gap wait until the missing one arrives.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnqueuePacket(NakPacket packet)
        {
            this.lastActiveTime = DateTime.Now;
            this.packetWindow.Put(packet.GetId(), packet);
            if (this.packetWindow.Peek() != null)
            {
                this.DispatchReceived();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateLastActiveTime()
        {
            this.lastActiveTime = DateTime.Now;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DispatchReceived()
        {
            // The checks before the lock are a fast exit; the flag is tested again inside the lock
            // so two threads that both saw false cannot both enter the drain loop.
            if (this.receivedQueue.IsFull())
            {
                return;
            }
            if (this.dispatching)
            {
                return;
            }
            object obj = this.dispatchLocker;
            bool flag = false;
            try
            {
                Monitor.Enter(obj, ref flag);
                if (this.dispatching)
                {
                    return;
                }
                this.dispatching = true;
            }
            finally
            {
                if (flag)
                {
                    Monitor.Exit(obj);
                }
            }
            // Stops when the queue fills or ReadSegment cannot yet build a full message; anything
            // left stays in the window for the next EnqueuePacket.
            while (!this.receivedQueue.IsFull())
            {
                byte[] array = this.ReadSegment();
                if (array == null)
                {
                    break;
                }
                this.receivedQueue.Enqueue(array);
            }
            this.dispatching = false;
        }

        //throws
        //读取一个片段，如果只包含部分分包，返回null
        [MethodImpl(MethodImplOptions.NoInlining)]
        private byte[] ReadSegment()
        {
            // A whole packet is dequeued and returned at once; a first fragment starts a scan for
            // the matching last fragment.
            NakPacket first = this.packetWindow.Peek();
            if (first == null)
            {
                return null;
            }
            if (first.GetFragmentKind() == FragmentKind.Whole)
            {
                this.packetWindow.Dequeue();
                return first.GetBody().GetPureData();
            }
            // A head that is neither whole nor first means the window's front is mid-message, so a
            // ProtocolViolationException is thrown and propagates out through DispatchReceived to
            // EnqueuePacket's caller.
            if (first.GetFragmentKind() != FragmentKind.First)
            {
                string message = string.Format(EmbeddedTextLoader.ReadEmbeddedString(18468), first.GetId(), (int)first.GetFragmentKind(), this.packetWindow.GetCurrentSequence());
                throw new ProtocolViolationException(message);
            }

            bool complete = false;
            int totalLength = first.GetBody().Length;
            // fragmentCount includes the first fragment, so head + fragmentCount - 1 addresses the
            // next one. With head 100 as First, 101 as a non-last fragment and 102 as Last, the
            // scan reads 101 and then 102 and ends with fragmentCount 3 and totalLength the sum of
            // three bodies.
            uint fragmentCount = 2u;
            NakPacket packet = this.packetWindow.GetPacket(this.packetWindow.GetHeadSequence() + fragmentCount - 1uL);
            // A missing id ends the scan with complete false; nothing has been dequeued, so the
            // partial message is retried on a later dispatch.
            while (packet != null)
            {
                totalLength += packet.GetBody().Length;
                if (packet.GetFragmentKind() == FragmentKind.Last)
                {
                    complete = true;
                    break;
                }
                fragmentCount++;
                packet = this.packetWindow.GetPacket(this.packetWindow.GetHeadSequence() + fragmentCount - 1uL);
            }
            if (!complete)
            {
                return null;
            }

            byte[] array = new byte[totalLength];
            int offset = 0;
            // Dequeues exactly fragmentCount packets from the head, copying each body's Length
            // bytes starting at its Offset.
            for (uint i = 0u; i < fragmentCount; i++)
            {
                packet = this.packetWindow.Dequeue();
                Buffer.BlockCopy(packet.GetBody().Data, packet.GetBody().Offset, array, offset, packet.GetBody().Length);
                offset += packet.GetBody().Length;
            }
            // In the 100 to 102 example the head moves to 103, so ackSequence becomes 102, the
            // last id of the delivered message.
            this.ackSequence = this.packetWindow.GetHeadSequence() - 1uL;
            return array;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandleFeedbackTick(int elapsed)
        {
            List<ulong> list = this.packetWindow.GetVacancies(50, out var b, out var c);
            // A newly seen single gap is reported at once; the same gap is reported again each
            // time 2000 elapsed accumulates, so with ticks of 500 it is resent on every fourth
            // tick.
            if (list.Count == 1)
            {
                if (list[0] == this.lastVacancyId)
                {
                    this.feedbackElapsed += elapsed;
                    if (this.feedbackElapsed >= 2000)
                    {
                        this.SendFeedback(b, c, list.ToArray());
                        this.feedbackElapsed = 0;
                    }
                }
                else
                {
                    this.lastVacancyId = list[0];
                    this.feedbackElapsed = 0;
                    this.SendFeedback(b, c, list.ToArray());
                }
                return;
            }

            // With zero or several vacancies, feedback is sent whenever accumulated elapsed
            // reaches windowSize, including an empty list when there are none; with windowSize 100
            // and ticks of 50 this is every second tick.
            this.statisticsElapsed += elapsed;
            this.windowAdjustElapsed += elapsed;
            if (this.windowAdjustElapsed >= this.windowSize)
            {
                this.SendFeedback(b, c, list.ToArray());
                this.vacancyIds.Add(list);
                this.vacancyCount += list.Count;
                this.windowAdjustElapsed = 0;
            }
            if (this.statisticsElapsed >= 2000)
            {
                this.AdjustWindowSize();
                this.statisticsElapsed = 0;
                this.vacancyCount = 0;
                this.vacancyIds.Clear();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SendFeedback(ulong a, ulong b, ulong[] c)
        {
            Packet packet = Packet.CreateFeedback(a, b, c);
            byte[] array = packet.ToBytes();
            this.udpSocket.Send(array, this.remoteEndPoint);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AdjustWindowSize()
        {
            // With at most one recorded id nothing changes. Otherwise the scale is vacancyCount /
            // (ids × 2.5), clamped to 0.9–1.2, and the result is clamped to 10–1000. With 10 ids
            // and 30 vacancies the scale is 1.2 and 100 becomes 120; with 8 ids and 10 vacancies
            // it is 0.5, raised to 0.9, so 200 becomes 180.
            bool flag = this.vacancyIds.Count <= 1;
            if (!flag)
            {
                float f = (float)this.vacancyCount / (float)((double)this.vacancyIds.Count * 2.5);
                bool flag2 = (double)f > 1.2;
                if (flag2)
                {
                    f = 1.2f;
                }
                else
                {
                    bool flag3 = (double)f < 0.9;
                    if (flag3)
                    {
                        f = 0.9f;
                    }
                }
                this.windowSize = (int)(f * this.windowSize);
                bool flag4 = this.windowSize > 1000;
                if (flag4)
                {
                    this.windowSize = 1000;
                }
                else
                {
                    bool flag5 = this.windowSize < 10;
                    if (flag5)
                    {
                        this.windowSize = 10;
                    }
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public FeedbackVacancyBody BuildFeedbackVacancy()
        {
            FeedbackVacancyBody feedbackVacancyBody = null;
            if (this.processing)
            {
                return feedbackVacancyBody;
            }
            List<ulong> list = this.packetWindow.GetVacancies(50, out var b, out var c);
            // Both values GetVacancies outputs being zero returns null without touching
            // repeatVacancyCount.
            if (b == 0uL && c == 0uL)
            {
                return feedbackVacancyBody;
            }
            bool flag = list.Count == 1;
            if (flag)
            {
                // The counter runs 0 to 49 on fifty null results, so a single persisting vacancy
                // yields a body only on every 51st consecutive call.
                bool flag2 = this.repeatVacancyCount >= 50;
                if (flag2)
                {
                    this.repeatVacancyCount = 0;
                    feedbackVacancyBody = new FeedbackVacancyBody(b, c, list.ToArray());
                }
                else
                {
                    this.repeatVacancyCount++;
                    feedbackVacancyBody = null;
                }
                return feedbackVacancyBody;
            }
            // Any result with other than one vacancy resets the single-vacancy counter and always
            // builds a body.
            this.repeatVacancyCount = 0;
            feedbackVacancyBody = new FeedbackVacancyBody(b, c, list.ToArray());
            return feedbackVacancyBody;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public InUdpSessionState GetSessionState()
        {
            // Only the two output values are used; the list, limited to one id, is discarded.
            List<ulong> list = this.packetWindow.GetVacancies(1, out ulong b, out ulong c);
            InUdpSessionState result = new InUdpSessionState(state, remoteEndPoint, sessionToken, connectTime, windowSize, b, c, packetWindow.GetCurrentSequence());
            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CheckHeartBeat()
        {
            TimeSpan timeSpan = DateTime.Now - this.lastActiveTime;
            bool flag = timeSpan.TotalSeconds > 30.0;
            if (flag)
            {
                this.Close(SessionClosedCause.HeartBeatTimeout, callClosedEvent: true);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Close(SessionClosedCause cause, bool callClosedEvent)
        {
            // Once isClosed is set, later calls return immediately, so the event is raised at most
            // once from here, and only when callClosedEvent is true.
            if (this.isClosed)
            {
                return;
            }
            this.isClosed = true;
            if (callClosedEvent && this.sessionClosed != null)
            {
                this.sessionClosed((IUdpSession)this, cause);
            }
        }
    }
}
