/*
 * Runs one reliable UDP session with a single remote endpoint over a shared UdpClient. Send either
 * sends a message once as raw, or splits it into numbered data packets for ReliableUdpSender,
 * waiting while the sender's window or the peer's reported cache is full. OnReceive dispatches
 * each datagram by the gram type in its header: raw bodies go to a queue and data to
 * ReceiveEngine, acks drive the sender's selective resend, pings and status replies track liveness
 * and round trip, and MTU probe messages raise the packet size step by step. Receive returns
 * reassembled messages before raw ones, and the owner must call Ping periodically, because only
 * Ping detects a silent peer. Each closing path calls Close and then raises SessionClosed with a
 * cause.
 */
using System;
using System.Net.Sockets;
using System.Net;

using ESBasic;
using ESBasic.ObjectManagement;
using SelneVex.Engine.Udp.Enhanced;

using App.ReliableUdp;
using GramProtocol;
using RawBodies;
using Messages;
using Receiving;
using Timing;

internal class UdpSession
{
    #region 构造
    public UdpSession(UdpClient client, IPEndPoint ipe,int _timeoutInSecs, int _maxDataSize, ushort _mtuOfCurrentMachine, bool autoPMTU)
    {
        // No-op handlers let SessionClosed and SessionReset be raised without null checks.
        this.SessionClosed += new CbGeneric<IPEndPoint, SessionClosedCause>(EmptySessionClosedHandler);
        this.SessionReset += new CbGeneric<IPEndPoint, SessionResetCause>(EmptySessionResetHandler);

        this._ipe = ipe;
        this._timeoutInSecs = _timeoutInSecs;
        this._maxDataSize = _maxDataSize;

        this._mtuOfCurrentMachine = _mtuOfCurrentMachine;
        this._autoTPMTU = autoPMTU;

        // Starts at 576, or at the machine MTU if that is smaller; probing can raise it later when
        // enabled.
        ushort initMTU = Math.Min((ushort)576, this._mtuOfCurrentMachine);

        this._sender = new ReliableUdpSender(client, ipe, this._timeoutInSecs);
        // A resend timeout in the sender closes this session through OnSenderClosed, which runs on
        // a pool thread.
        _sender.Closed += new CbGeneric(OnSenderClosed);

        //receiving
        this._receiveEngine = new ReceiveEngine(_sender);

        // Must run after _maxDataSize is assigned, because the queue limit is derived from it.
        SetPackageSize(initMTU);
    }

    #endregion

    #region 事件

    public event CbGeneric<IPEndPoint, SessionClosedCause> SessionClosed;

    public event CbGeneric<IPEndPoint, SessionResetCause> SessionReset;

    private void OnSenderClosed()
    {
        this.Close();
        SessionClosed(this._ipe, SessionClosedCause.ResendTimeout);
    }

    #endregion

    #region MTU
    private void SetPackageSize(ushort newMTU)
    {
        lock (this._lockSendObj)
        {
            // Runs under the send lock, so a message being fragmented by Send keeps one payload
            // size throughout. The queue limit below works as: with a 500-byte payload, 102400 /
            // 500 + 100 = 304, and integer division drops the remainder.
            this._currentMTU = newMTU;
            //减去头部开销、4个字节及数据报头
            this._maxPayloadSize = this._currentMTU - this._headerOverhead - 4 - BinaryGram.HeaderLength;
            //队列容量
            this._maxQueueSize = _maxDataSize / _maxPayloadSize + 100;
        }
    }


    /// <summary>
    /// 增大MTU大小(使用MTU徘徊算法)
    /// </summary>
    private void IncreaseMTU()
    {
        if (!this._autoTPMTU) return;

        // If the current MTU is not in the table, the index stays 0, so probing aims at the second
        // entry.
        int currentMTUIndex = 0;
        for (int i = 0; i < MTUs.MTUValueArrayInAscOrder.Length; i++)
        {
            if (MTUs.MTUValueArrayInAscOrder[i] == this._currentMTU)
            {
                currentMTUIndex = i;
                break;
            }
        }
        // Reaching the largest table value ends probing.
        if (currentMTUIndex == MTUs.MTUValueArrayInAscOrder.Length - 1)
        {
            return;
        }

        ushort maxPackageSize = MTUs.MTUValueArrayInAscOrder[currentMTUIndex + 1];

        //大于本机MTU则退出.
        if (maxPackageSize > this._mtuOfCurrentMachine)
        {
            return;
        }
        // The probe carries the candidate MTU less _headerOverhead and 4. The peer reports that
        // length back, and the ack handler adds the same amounts, so the computed MTU equals the
        // candidate.
        int sizeOfEggShell = maxPackageSize - _headerOverhead - 4;

        // Only one probe is sent. If the ack comes within 500 ms, its handler has already raised
        // _currentMTU and started IncreaseMTU again, which walks up the table step by step.
        for (int i = 0; i < 1; i++)
        {
            _sender.SendMtuProbe((ushort)sizeOfEggShell);
            // Runs on a pool thread through RunOffReceivePath, so this wait does not block
            // OnReceive.
            System.Threading.Thread.Sleep(500);

            //遇到xack就跳出
            if (this._currentMTU >= maxPackageSize)
            {
                return;
            }
        }
    }


    #endregion

    #region 内部使用的方法

    /// <summary>
    /// MTU steps run off the receive path: SetPackageSize waits for a send that holds the lock
    /// until acks free the window, and IncreaseMTU waits 500 ms for its probe's ack. A socket
    /// error there closes the session as one in Ping does.
    /// </summary>
    private void RunOffReceivePath(Action step)
    {
        System.Threading.ThreadPool.QueueUserWorkItem(state =>
        {
            try
            {
                step();
            }
            catch (System.Exception)
            {
                // A failing probe send or size step ends the whole session, not just probing.
                this.Close();
                this.SessionClosed(this._ipe, SessionClosedCause.SocketException);
            }
        });
    }

    /// <summary>
    /// Called when the peer's session token changes or it signals a rebuild. The next data id
    /// restarts at 1, unacked packets are dropped, and queued raw messages are discarded before
    /// SessionReset is raised.
    /// </summary>
    private void ResetSession(SessionResetCause cause)
    {
        this._lastSentId = 0;

        //receiving
        this._receiveEngine.Reset();

        //sending
        _sender.ResetBuffer();

        _rawQueue.Clear();

        SessionReset(this._ipe, cause);
    }

    #endregion

    #region 公共方法

    public bool IsClosed() { return this._closed; }
    public DateTime CreatedTime() { return this._createdTime; }
    public IPEndPoint RemoteEndPoint() { return this._ipe; }

    /// <summary>
    /// Does not raise SessionClosed; each caller raises it afterward with its own cause.
    /// </summary>
    public void Close()
    {
        // Set first so the wait loop in SendPackage and any later sends see the closed state and
        // stop.
        this._closed = true;

        this._sender.Stop();

        this._receiveEngine.Stop();
    }
    #region application send
    /// <summary>
    /// 发送二进制数据，可指定是否结合半包
    /// </summary>
    /// <param name="data"></param>
    /// <param name="withHalfPackage">是否结合半包:适合于非常小的数据包</param>
    public void Send(byte[] data, bool withHalfPackage)
    {
        // Throws once the session is closed, with a message formatted from the remote endpoint.
        if (this._closed)
        {
            throw new Exception(String.Format(StringHelpers.DecodeBase64Unicode("UwBlAHMAcwBpAG8AbgAgAHQAbwAgAHsAMAB9ACAAaQBzACAAQwBsAG8AcwBlAGQAIAAhAA=="), this._ipe));
        }

        // A raw send skips the lock, fragmenting, ids, flow control and buffering.
        if (!withHalfPackage)
        {
            //不合并，独立发送
            _sender.SendRaw(data);
        }
        else
        {
            //合并半包
            lock (this._lockSendObj)
            {
                // The lock is held for the whole message, so its fragments take consecutive ids
                // even when other threads send.
                if (data.Length <= this._maxPayloadSize)
                {
                    SendPackage(data, 0, data.Length, FragmentKind.Whole);
                }
                else
                {
                    // Ceiling division: 1200 bytes with a 500-byte payload gives 2 + 1 = 3
                    // fragments, First at 0, Middle at 500 and Last at 1000 with 200 bytes.
                    // Exactly 1000 bytes gives only First and Last.
                    int packageCount = data.Length / this._maxPayloadSize + (data.Length % this._maxPayloadSize == 0 ? 0 : 1);
                    for (int i = 0; i < packageCount; i++)
                    {
                        //除了最后一个,其余都是full
                        if (i < packageCount - 1)
                        {
                            FragmentKind type = i == 0 ? FragmentKind.First : FragmentKind.Middle;
                            SendPackage(data, i * this._maxPayloadSize, this._maxPayloadSize, type);
                        }
                        else//最后一个:由于对方总是在收到full时就返回下一个Package,所以最后一个一定是fin
                        {
                            SendPackage(data, i * this._maxPayloadSize, data.Length - i * this._maxPayloadSize, FragmentKind.Last);
                        }
                    }
                }

            }
        }
    }

    /// <summary>
    /// 发送一个包
    /// </summary>
    /// <param name="data"></param>
    private void SendPackage(byte[] data, int offset, int count, FragmentKind packageType)
    {
        // A closed session drops the fragment silently, without an exception.
        if (this._closed) return;

        //队列控制，队列满时等待
        while (IsQueueFull())
        {
            // Polls every 2 ms while holding the send lock, so other message sends and
            // SetPackageSize wait too.
            System.Threading.Thread.Sleep(2);
            //如果已经关闭，退出
            if (this._closed)
            {
                return;
            }
        }

        // Ids start at 1 and rise by one per fragment; ResetSession sets the counter back to 0.
        this._lastSentId++;

        try
        {
            _sender.SendPacket(this._lastSentId, data, offset, count, packageType);

            //此时ID已经无法容纳更多的数据包了
            if (_lastSentId == ulong.MaxValue)
            {
                // Once id ulong.MaxValue has been sent, no further id fits, so the session closes.
                this.Close();
                this.SessionClosed(this._ipe, SessionClosedCause.DatagramIDOutOfRange);
            }
        }
        catch (System.Exception)
        {
            // Any send failure closes the session with SocketException as the cause.
            this.Close();
            this.SessionClosed(this._ipe, SessionClosedCause.SocketException);
        }
    }

    /// <summary>
    /// 队列是否已满,如果已满,发送程序处于等待状态
    /// </summary>
    /// <returns></returns>
    private bool IsQueueFull()
    {
        //流水线满
        if (_sender.IsFull()) return true;

        //通过接收端控制的队列是否已满
        if ((long)this._lastAck.GetCacheCount() > this._maxQueueSize) return true;

        // Sending proceeds only when neither the sender window nor the peer's last reported cache
        // count above _maxQueueSize blocks it.
        return false;
    }

    #endregion

    #region receive
    /// <summary>
    /// 接收一个数据块
    /// </summary>
    /// <param name="data"></param>
    public void OnReceive(byte[] data)
    {
        // Datagrams with an unreadable header are dropped; each body parser below starts at offset
        // 4.
        GramHeader mbb = GramHeader.ReadFrom(data);
        if (mbb == null) return;

        //处理session identity,用于识别对方机器的ip更改问题
        if (this._sessionIdentity == 0) this._sessionIdentity = mbb.GetSessionToken();
        // A different token means the peer's session changed. Everything resets, and this datagram
        // is still handled under the new token.
        if (mbb.GetSessionToken() != this._sessionIdentity)
        {
            this._sessionIdentity = mbb.GetSessionToken();
            this.ResetSession(SessionResetCause.IdentityChangedOnOtherside);
        }

        if (mbb.GetGramType() == 1)
        {
            RawBody p = RawBody.ReadFrom(data, 4);

            //存入接收队列
            this._rawQueue.Enqueue(p.GetData());
            return;
        }
        else if (mbb.GetGramType() == 0)//是数据包
        {
            // Data goes to the receive engine, which was built around the same sender in the
            // constructor.
            BinaryGram dtp = BinaryGram.Parse(data, 4);

            //交给接收引擎处理
            this._receiveEngine.Enqueue(dtp);

            //此时ID已经无法容纳更多的数据包了
            if (dtp.GetGramId() == ulong.MaxValue)
            {
                // The receiving side also closes after id ulong.MaxValue.
                this.Close();
                this.SessionClosed(this._ipe, SessionClosedCause.DatagramIDOutOfRange);
            }
        }
        else if (mbb.GetGramType() == 2)//是ack
        {
            AckPacket xack = AckPacket.ReadFrom(data, 4);
            // Replaced on each ack, so IsQueueFull sees only the newest cache count.
            this._lastAck = xack;//只保留最新的交互信息

            //Sending
            this._sender.HandleSelectiveAck(xack.GetIdArray());
        }
        else if (mbb.GetGramType() == 3)//ping
        {
            // A ping from the peer refreshes _lastPingTime, which Ping checks for the timeout.
            this._pingReceivedCount++;
            this._lastPingTime = System.DateTime.Now;
            TimestampMessage p = TimestampMessage.ReadFrom(data, 4);
            // The reply echoes the ping's timestamp together with this side's highest received id
            // and received count.
            this._sender.SendTimestamp(p.GetTimestamp(), this._receiveEngine.GetMaxId(), this._receiveEngine.GetCount());
        }
        else if (mbb.GetGramType() == 4)//pingack
        {
            TimingPacket wack = TimingPacket.ReadFrom(data, 4);

            // The peer claims ids beyond any sent here, so its state belongs to an earlier
            // numbering, and the session closes.
            if (wack.GetMaxIdReceived() > this._lastSentId)
            {
                //对端认为较大的Datagram ID,相应的数据已经丢失了
                this.Close();
                this.SessionClosed(this._ipe, SessionClosedCause.SessionReset);

                return;
            }

            //收到pingack
            this._pingAckReceivedCount++;

            this._lastTiming = wack;
            // The round trip is now minus the timestamp the peer echoed from a ping it received.
            TimeSpan sp = System.DateTime.Now - _lastTiming.GetTimestamp();
            this._roundTripMs = (int)sp.TotalMilliseconds;

            //MTU(查找合适的MTU)
            if (!this._mtuProbeStarted)
            {
                // Set before queuing so probing starts once per session; ResetSession does not
                // clear it.
                this._mtuProbeStarted = true;
                this.RunOffReceivePath(this.IncreaseMTU);
            }
        }
        else if (mbb.GetGramType() == 5)//xEggShell
        {
            MtuProbePacket xegg = MtuProbePacket.ReadFrom(data, 4);

            // Replies with the probe's payload length, the largest size that has arrived here.
            _sender.SendMtuAck((ushort)xegg.GetData().Length);
        }
        else if (mbb.GetGramType() == 6)//xMaxPduAck
        {
            MtuAckPacket pak = MtuAckPacket.ReadFrom(data, 4);

            // With the default overhead, a reported 1460 gives 1460 + 36 + 4 = 1500. The size
            // changes only if that exceeds the current MTU and fits the machine MTU, and probing
            // then continues upward.
            int mtu = pak.GetMaxPduAccepted() + _headerOverhead + 4;
            if (mtu > this._currentMTU && mtu <= this._mtuOfCurrentMachine)
            {
                this.RunOffReceivePath(() =>
                {
                    this.SetPackageSize((ushort)mtu);

                    this.IncreaseMTU();
                });
            }
        }
        else if (mbb.GetGramType() == 7)//遇到SessionPartner重置会话
        {
            // The peer rebuilt its session; type values not matched here are ignored.
            this.ResetSession(SessionResetCause.SessionRebuildOnOtherside);
        }
    }


    /// <summary>
    /// 上层应用读取数据,返回一个数据块（之前拆分的），null表示还没接收到新的数据
    /// </summary>
    /// <returns></returns>
    public byte[] Receive()
    {
        //尝试从reassembly中读取
        byte[] result = _receiveEngine.TryReadMessage();
        // Reassembled messages come first; raw ones are read only when none is ready.
        if (result == null)//再尝试从接收队列中获取
        {
            _rawQueue.Dequeue(out result);
        }

        return result;
    }
    #endregion

    #region Internal Check
    /// <summary>
    /// 定期发送ping
    /// </summary>
    public void Ping()
    {
        try
        {
            // Measures time since the last ping received from the peer, not since the last status
            // reply; _lastPingTime starts at construction.
            System.TimeSpan ts = DateTime.Now - this._lastPingTime;
            if (ts.TotalSeconds >= this._timeoutInSecs)
            {
                this.Close();

                SessionClosed(this._ipe, SessionClosedCause.PingTimeout);
                return;
            }

            _pingSentCount++;
            _sender.SendPing();
        }
        catch (System.Exception)
        {
            this.Close();

            SessionClosed(this._ipe, SessionClosedCause.SocketException);
        }
    }

    #endregion
    #endregion


    #region 运行时信息
    /// <summary>
    /// 获取运行时信息
    /// </summary>
    public UdpSessionState GetState()
    {
        // Before the first status reply arrives, the timing fields come from the default
        // TimingPacket.
        return new UdpSessionState(
                            this._sessionIdentity,
                            this._ipe,
                            this._createdTime,
                            this._sender.WindowSize(),
                            this._sender.QueuedCount(),
                            this._receiveEngine.GetCount(),
                            (ulong)this._sender.SentCount(),
                            this._lastSentId,
                            this._receiveEngine.GetMaxId(),
                            this._roundTripMs,
                            this._receiveEngine.GetDetectIntervalMs(),
                            this._lastTiming.GetMaxIdReceived(),
                            this._lastTiming.GetResendCount(),
                            this._lastTiming.GetRecvCacheCount(),
                            this._currentMTU,
                            this._pingSentCount,
                            this._pingAckReceivedCount,
                            this._pingReceivedCount
                            );
    }

    public bool IsBufferFull()
    {
        return this._sender.IsFull();
    }

    #endregion

    #region 公共列表数据
    public const ulong ProtocolVersion = 1;

    /// <summary>
    /// Volatile because Close can run on pool threads while SendPackage polls this flag.
    /// </summary>
    volatile bool _closed = false;
    DateTime _createdTime = DateTime.Now;
    IPEndPoint _ipe;

    //拥塞窗口
    int _maxQueueSize = 100;
    #endregion

    #region 私有数据
    /// <summary>
    /// Subtracted in the MTU arithmetic together with a fixed 4 bytes.
    /// </summary>
    ushort _headerOverhead = 36;
    ushort _mtuOfCurrentMachine = 576;

    /// <summary>
    /// 是否自动探测MTU
    /// </summary>
    bool _autoTPMTU = false;

    /// <summary>
    /// Used only to size _maxQueueSize; the constructor overwrites this default.
    /// </summary>
    int _maxDataSize = 102400;
    ushort _currentMTU = 576;
    /// <summary>
    /// Overwritten by SetPackageSize in the constructor, which also subtracts the data header.
    /// </summary>
    int _maxPayloadSize = 536;
    /// <summary>
    /// Guards fragmenting sends and payload-size changes.
    /// </summary>
    object _lockSendObj = new object();

    bool _mtuProbeStarted = false;


    //会话处理
    byte _sessionIdentity = 0;

    #region Pingack---延时/丢失/时间戳

    //最近一次ping的时间，如果长时间没有ping,应该关闭连接
    DateTime _lastPingTime = DateTime.Now;
    #endregion

    //检查ping
    int _timeoutInSecs = 30;

    #region 发送及接收逻辑

    //发送
    ReliableUdpSender _sender;
    //接收
    ReceiveEngine _receiveEngine;

    //应用程序发到对方的数据包队列
    ESBasic.ObjectManagement.CircleQueue<byte[]> _rawQueue = new CircleQueue<byte[]>(1000);

    /// <summary>
    /// Id of the last data fragment sent; compared against the maximum the peer reports.
    /// </summary>
    ulong _lastSentId = 0;
    #endregion


    #region Xack
    /// <summary>
    /// Placeholder until the first ack arrives; read by IsQueueFull.
    /// </summary>
    AckPacket _lastAck = new AckPacket(0, new ulong[0]);

    #endregion

    TimingPacket _lastTiming = new TimingPacket();
    /// <summary>
    /// Milliseconds measured from the latest status reply.
    /// </summary>
    int _roundTripMs = 0;


    #region 统计数据
    ulong _pingSentCount = 0;
    ulong _pingAckReceivedCount = 0;
    ulong _pingReceivedCount = 0;
    #endregion
    #endregion

    /// <summary>
    /// No-op handlers attached in the constructor.
    /// </summary>
    private static void EmptySessionClosedHandler(IPEndPoint ipe, SessionClosedCause cause)
    {
    }

    private static void EmptySessionResetHandler(IPEndPoint ipe, SessionResetCause cause)
    {
    }
}
