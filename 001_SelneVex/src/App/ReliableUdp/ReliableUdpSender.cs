/*
 * Sends one peer's packets over a shared UdpClient and keeps each data packet in a circle buffer
 * keyed by its id until acks remove it, so it can be resent. SendPacket buffers and sends.
 * HandleAck and HandleSelectiveAck prune the buffer and resend what the peer reports missing. The
 * other Send methods transmit control packets once, without buffering. The cycle engine, started
 * in the constructor, calls DoDetect repeatedly: each pass resends the oldest buffered packet, or
 * raises Closed once that packet is older than the resend timeout, then sleeps 200 ms and every 2
 * s retunes the window that IsFull checks.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using ESBasic;
using SelneVex.Engine.Udp.Enhanced;
using ESBasic.Threading.Engines;
using Packets;
using GramProtocol;

namespace App.ReliableUdp
{
    internal class ReliableUdpSender : BaseCycleEngine
    {
        /// <summary>
        /// Capacity given to every SendingCircleBuffer this class creates, both in the constructor
        /// and in ResetBuffer.
        /// </summary>
        private const int MAX_CAPACITY = 5000;

        #region 私有数据
        private UdpClient _client;
        private IPEndPoint _destIpe;
        private SendingCircleBuffer<SentDatagram> _sendingCircleBuffer;
        /// <summary>
        /// Age in seconds at which the oldest unacked packet stops being resent and Closed is
        /// raised instead; the constructor overwrites this default.
        /// </summary>
        private int _resendTimeoutInSecs = 30;
        /// <summary>
        /// Incremented only on resends (HandleAck, HandleSelectiveAck, DoDetect) and never by the
        /// first send in SendPacket, so SentCount and status packets report resends.
        /// </summary>
        private uint _totalSentCount = 0;
        /// <summary>
        /// Window that IsFull compares the buffered count against; it starts at 20, and
        /// CalculatePrameter keeps it within 4 to 100 after each 2 s period.
        /// </summary>
        private int _maxSizeOfContinuousSending = 20;
        /// <summary>
        /// Milliseconds DoDetect has slept in the current period; it and the two counters below are
        /// reset together once it reaches 2000.
        /// </summary>
        private int _detectCycle_totalSpanInMs = 0;
        /// <summary>
        /// Value of _totalSentCount at the start of the period, so subtracting it gives the
        /// period's resends.
        /// </summary>
        private ulong _detectCycle_totalSentCount = 0;
        /// <summary>
        /// New data packets sent by SendPacket in the current period.
        /// </summary>
        private int _detectCycle_newPackageCount = 0;
        #endregion

        public ReliableUdpSender(UdpClient client, IPEndPoint destIpe, int _resendTimeoutInSecs)
        {
            this.Closed += EmptyClosedHandler;

            this._client = client;
            this._destIpe = destIpe;
            _sendingCircleBuffer = new SendingCircleBuffer<SentDatagram>(MAX_CAPACITY, 1);
            this._resendTimeoutInSecs = _resendTimeoutInSecs;
            // Whenever the buffer raises SessionResetted, a control packet goes to the peer.
            this._sendingCircleBuffer.SessionResetted += new CbGeneric(OnSessionResetted);

            // With no engine wait between cycles, the Sleep(200) in DoDetect alone paces
            // resending.
            this.DetectSpanInSecs = 0;      //不等待
            // Detection starts here, before the caller has attached its own Closed handler.
            this.Start();
        }

        private void OnSessionResetted()
        {
            this.SendKeepAlive();
        }

        #region 事件

        public event CbGeneric Closed;

        #endregion

        #region 基本属性

        /// <summary>
        /// 队列中元素的数量
        /// </summary>
        public int QueuedCount()
        {
            return this._sendingCircleBuffer.Count;
        }

        /// <summary>
        /// 队列是否已满
        /// </summary>
        public bool IsFull()
        {
            // Full when unacked packets reach the window, for example 20 buffered with a window of
            // 20, or when the buffer reports GapIsFull; UdpSession's senders spin while this
            // holds.
            return this._sendingCircleBuffer.Count >= this._maxSizeOfContinuousSending || this._sendingCircleBuffer.GapIsFull;
        }

        /// <summary>
        /// 已重发的数据包数量
        /// </summary>
        public uint SentCount()
        {
            return this._totalSentCount;
        }

        /// <summary>
        /// 当前塞进流水线的最大包数量
        /// </summary>
        public int WindowSize()
        {
            return this._maxSizeOfContinuousSending;
        }

        #endregion

        #region 公共方法

        //清空所有数据
        public void ResetBuffer()
        {
            // Replacing the buffer drops every unacked packet, so none of them is resent
            // afterwards.
            this._sendingCircleBuffer = new SendingCircleBuffer<SentDatagram>(MAX_CAPACITY, 1);
        }

        /// <summary>
        /// With the flag set, prunes through RemoveSmaller(idOfPackage) and resends idOfPackage + 1
        /// if it is still buffered; otherwise it removes only that id as acknowledged.
        /// </summary>
        public void HandleAck(ulong idOfPackage, bool resendPackageAfterMissingPackageIsArrived)
        {
            if (resendPackageAfterMissingPackageIsArrived)
            {
                this._sendingCircleBuffer.RemoveSmaller(idOfPackage);
                SentDatagram dt = this._sendingCircleBuffer.Peek(idOfPackage + 1);
                if (dt != null)
                {
                    this._client.Send(dt.GetData(), dt.GetData().Length, this._destIpe);
                    this._totalSentCount++;
                }
            }
            else 
            {
                this._sendingCircleBuffer.Remove(idOfPackage);
            }
        }

        /// <summary>
        /// Expects missing ids in ascending order. For [5, 9] it calls RemoveSmaller(4), resends 5,
        /// removes 6 to 8, then resends 9; packets after the last missing id stay buffered for
        /// later acks or DoDetect. An empty array changes nothing.
        /// </summary>
        public void HandleSelectiveAck(ulong[] missingIdArray)
        {
            for (int i = 0; i < missingIdArray.Length; i++)
			{
                ulong miss = missingIdArray[i];

                if (i == 0)
                { 
                    //移除第一个之前的.
                    this._sendingCircleBuffer.RemoveSmaller(miss - 1);
                }

                //重发此数据包
                SentDatagram dt = this._sendingCircleBuffer.Peek(miss);
                // A null Peek means the id is no longer buffered, so nothing is resent or counted.
                if (dt != null)
                {
                    this._client.Send(dt.GetData(), dt.GetData().Length, this._destIpe);
                    this._totalSentCount++;
                }

                //移除当前丢失包与下一个丢失包之间的
                if (i < missingIdArray.Length - 1)
                {
                    this._sendingCircleBuffer.RemoveBetween(miss + 1, missingIdArray[i + 1] - 1);
                }
			}
        }

        /// <summary>
        /// The packet is cached before the send, so it stays available for resending even if this
        /// first Send throws back to the caller.
        /// </summary>
        public void SendPacket(ulong id, byte[] data, int offset, int count, FragmentKind packageType)
        {
            PacketFactory dt = PacketFactory.CreateData( id, data, offset, count, packageType);
            byte[] bs = dt.ToBytes();
            //首先缓存
            this._sendingCircleBuffer.Add(id, new SentDatagram(bs, id));

            //然后发送
            this._client.Send( bs, bs.Length, _destIpe);
            // Counted as new traffic for CalculatePrameter, not in _totalSentCount.
            this._detectCycle_newPackageCount++;
        }

        /// <summary>
        /// This raw packet and the ack, heartbeat, control, status and MTU packets below are sent
        /// once and never buffered, so this class does not resend them if they are lost.
        /// </summary>
        public void SendRaw(byte[] data)
        {
            PacketFactory pk = PacketFactory.CreateRaw(data);
            byte[] bt = pk.ToBytes();
            this._client.Send( bt, bt.Length, _destIpe);
        }

        /// <summary>
        /// 发送ACK反馈
        /// </summary>
        public void SendAckList(uint ackTypeValue, ulong[] missingIdArray)
        {
            PacketFactory pk = PacketFactory.CreateAck(ackTypeValue, missingIdArray);
            byte[] bt = pk.ToBytes();
            this._client.Send( bt, bt.Length, _destIpe);
        }

        /// <summary>
        /// 发送ping
        /// </summary>
        public void SendPing()
        {
            PacketFactory pk = PacketFactory.CreateHeartbeat();
            byte[] bt = pk.ToBytes();
            this._client.Send( bt, bt.Length, _destIpe);
        }

        /// <summary>
        /// 发送控制包
        /// </summary>
        public void SendKeepAlive()
        {
            PacketFactory pk = PacketFactory.CreateControl();
            byte[] bt = pk.ToBytes();
            this._client.Send( bt, bt.Length, _destIpe);
        }

        /// <summary>
        /// 发送Pingack
        /// </summary>
        public void SendTimestamp( DateTime stamp, ulong recDgCountOfThisSession, uint sentPackageCountOfThisSession)
        {
            // Carries this side's resend total along with the echoed timestamp and the receive
            // counts the caller passes in.
            PacketFactory pk = PacketFactory.CreateStatus( stamp, this._totalSentCount, recDgCountOfThisSession, sentPackageCountOfThisSession);
            byte[] bt = pk.ToBytes();

            this._client.Send( bt, bt.Length, _destIpe);
        }

        /// <summary>
        /// 发送MTU探测包(鸡蛋壳)
        /// </summary>
        public void SendMtuProbe(ushort sizeOfEggShell)
        {
            PacketFactory pk = PacketFactory.CreateRequest(sizeOfEggShell);
            byte[] bt = pk.ToBytes();

            this._client.Send( bt, bt.Length, _destIpe);
        }

        /// <summary>
        /// 发送MaxPduAck(报告可接受的包大小)
        /// </summary>
        public void SendMtuAck(ushort maxPduAccepted)
        {
            PacketFactory pk = PacketFactory.CreateReply(maxPduAccepted);
            byte[] bt = pk.ToBytes();

            this._client.Send( bt, bt.Length, _destIpe);
        }
        #endregion

        protected override bool DoDetect()
        {
            // Any exception from a send or from the buffer is swallowed and the pass still returns
            // true, so a socket error does not stop resending by itself.
            try
            {
                // Only the smallest-id buffered packet is resent per pass, which is at most about
                // five per second given the 200 ms sleep.
                SentDatagram package = _sendingCircleBuffer.GetMinObject();
                if (package != null)
                {
                    // Age is measured from the datagram's creation time, which resending here does
                    // not change; with a 30 s timeout, a packet created 31 s ago ends detection
                    // instead of being resent.
                    if ( (DateTime.Now - package.GetCreatedTime()).TotalSeconds > _resendTimeoutInSecs)
                    {
                        // The empty handler added in the constructor means Closed is never null
                        // here. Raised on a pool thread: delegate BeginInvoke is not supported on .NET Core.
                        ThreadPool.QueueUserWorkItem(state => this.Closed());
                        // Returns false here rather than the true that keeps the detection thread
                        // running.
                        return false;
                    }
                    //重发
                    this._client.Send(package.GetData(), package.GetData().Length, _destIpe);
                    this._totalSentCount++;
                }

                Thread.Sleep(200);
                // Each pass adds 200 ms, so CalculatePrameter acts after ten passes.
                this._detectCycle_totalSpanInMs += 200;

                this.CalculatePrameter();
            }
            catch (Exception)
            {
            }

            return true;    //不退出线程
        }

        #region 拥塞窗口动态调整
        /// <summary>
        /// Worked cases: 30 new packets and 5 resends give a rate of 30/15 = 2, taking the window
        /// from 20 to 40. 10 new and 10 resends give 10/30, clamped to 0.5, taking it from 20 to
        /// 10. Resends with no new packets halve it, and new packets with no resends double it.
        /// </summary>
        private void CalculatePrameter()
        { 
            //每隔2秒统计一次重发情况，动态调整连续发送窗口的大小：
            //如果没有新发送的包，则窗口减半
            //如果没有重发，则窗口加倍
            //否则按新包数与重发数的比例调整（0.5~2倍），窗口范围为4~100
            if (this._detectCycle_totalSpanInMs < 2000) return;
            // Resends in this period: the uint counter minus its value at the period start.
            int calcSpan = (int)(this._totalSentCount - this._detectCycle_totalSentCount);
            // An idle period leaves the window as it is, but still clamps it and starts a new
            // period.
            if (_detectCycle_newPackageCount == 0 && calcSpan == 0) { }
            else if (_detectCycle_newPackageCount == 0)
            {
                this._maxSizeOfContinuousSending /= 2;
            }
            else if (calcSpan == 0)
            {
                this._maxSizeOfContinuousSending *= 2;
            }
            else
            {
                // Each resend weighs three times a new packet, so the window holds steady when new
                // packets are exactly three times the resends.
                float rate = (float)_detectCycle_newPackageCount / (float)(calcSpan * 3);
                if (rate < 0.5) rate = 0.5F;
                if (rate > 2) rate = 2;
                this._maxSizeOfContinuousSending = (int)(this._maxSizeOfContinuousSending * rate);
            }

            // Clamping after every branch keeps the window within 4 to 100; for example, doubling
            // 80 gives 100.
            if (this._maxSizeOfContinuousSending > 100) this._maxSizeOfContinuousSending = 100;
            if (this._maxSizeOfContinuousSending < 4) this._maxSizeOfContinuousSending = 4;

            this._detectCycle_totalSpanInMs = 0;
            this._detectCycle_totalSentCount = this._totalSentCount;
            this._detectCycle_newPackageCount = 0;
        }
        #endregion

        /// <summary>
        /// No-op handler attached in the constructor.
        /// </summary>
        private static void EmptyClosedHandler()
        {
        }
    }
}
