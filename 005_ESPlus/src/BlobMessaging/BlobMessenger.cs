/*
 * Builds outgoing messages for one local peer and routes them to the server or to another peer,
 * and matches some replies back to their requests. Each send wraps the payload in a contract and
 * has the assigned ChannelManager turn it, with the local name, a message type from MessageTypes
 * and the target, into a ChannelRequest, which the assigned P2PTransport then sends. MessageTypes,
 * Channel and Transport have to be assigned before any send; SetTarget supplies the sender name.
 * Blobs are cut into numbered fragments. QueryBlob polls a store that OnReceiceBlobFragment fills,
 * so the two share smallKBlobDic keyed by message ID.
 */
using System;
using ESPlus.Application;
using ESPlus.Application.CustomizeInfo;
using ESPlus.Rapid;

using ESPlus.Rapid.Passive;
using SelneVex.Passive;
using ESPlus.Serialization;
using System.Threading;
using ESPlus.Application.CustomizeInfo.Passive;

using SelneVex;
using ESBasic.ObjectManagement.Managers;
using pzpmE5byrcboWIOdMkh;
using R3ukaYuCfeU8HClSnXQ;
using Y7qy4ER65egqThN4Vo8;
using tufrfayeghvnASRMjqq;
using VatftldmmDgIuDm5HPA;
using SYisQUiO9cLPufc8vu;
using o7lyGGuxf5m5yYrIurF;
using Y76oE84kkcp5O7pKEl7;
namespace BlobMessaging
{
    /// <summary>
    /// 单个端口的对外接口。
    /// </summary>
    class BlobMessenger : ICustomizeOutter
    {
        #region 字段
        /// <summary>
        /// Holds blob replies keyed by message ID. OnReceiceBlobFragment adds them and QueryBlob
        /// polls, reads and removes them.
        /// </summary>
        private ObjectManager<int, byte[]> smallKBlobDic = new ObjectManager<int, byte[]>();
        /// <summary>
        /// Set only by SetTarget, and returned by IsPending.
        /// </summary>
        private bool isStarted;
        private string localPeerName;
        private CustomizeMessageTypeRoom messageRoom;
        private ChannelManager _channel;
        private P2PTransport _transport;
        /// <summary>
        /// Counter shared by all blob sends and advanced with Interlocked.Increment, so concurrent
        /// senders get distinct values; the first blob gets 1.
        /// </summary>
        int messageID = 0;
        #endregion

        #region 属性
        /// <summary>
        /// 端口是否启动的标志。
        /// </summary>
        public bool IsPending
        {
            // It stays false until SetTarget runs, because nothing else writes isStarted.
            get { return isStarted; }
        }

        /// <summary>
        /// 设置本点所使用的名字，并标记为已启动。
        /// </summary>
        public void SetTarget(string value)
        {
            // The name becomes the sender field of every request built later. Requests built
            // before this call carry a null name.
            localPeerName = value; isStarted = true;
        }

        /// <summary>
        /// 消息类型定义。
        /// </summary>
        public CustomizeMessageTypeRoom MessageTypes
        {
            // Each send reads its message type codes from this room. Sending before it is assigned
            // throws a NullReferenceException.
            get { return messageRoom; }
            set { messageRoom = value; }
        }

        /// <summary>
        /// 用于构造与解析请求的信道管理器。
        /// </summary>
        public ChannelManager Channel
        {
            // Write-only, so a value can be injected but not read back. Every send dereferences
            // _channel.
            set { _channel = value; }
        }

        /// <summary>
        /// 用于发送请求的传输对象。
        /// </summary>
        public P2PTransport Transport
        {
            // Write-only like Channel; every send path dereferences _transport.
            set { _transport = value; }
        }
        #endregion


        #region 内部方法
        /// <summary>
        /// 收到小块Blob
        /// </summary>
        internal void OnReceiceBlobFragment(int messageID, byte[] fragment)
        {
            // The fragment is stored whole under its message ID, which lets QueryBlob's loop find
            // it by that key.
            this.smallKBlobDic.Add(messageID, fragment);
        }
        #endregion

        #region 服务器转发消息的接口
        /// <summary>
        /// 发送信息。
        /// </summary>
        /// <param name="peerName">目标点名字</param>
        /// <param name="informationType">消息类型</param>
        /// <param name="message">消息的二进制表示</param>
        /// <param name="usePost">指示是否使用Post方式发送的标志</param>
        /// <param name="actionTypeOnChannelIsBusy">指示当信道忙时该如何处理</param>
        /// <returns>false：发送信息失败</returns>
		public bool Send(string peerName, int informationType, byte[] message, bool usePost, ActionTypeOnChannelIsBusy actionTypeOnChannelIsBusy)
        {
            // Defaults to automatic routing, which hands the request to the transport's own Send.
            return Send(peerName, informationType, message, usePost, actionTypeOnChannelIsBusy, ChannelMode.P2PChannelFirst);
        }

        /// <summary>
        /// 发送信息。
        /// </summary>
        /// <param name="peerName">目标点名字。（若是发往服务器，则设成null即可）</param>
        /// <param name="informationType">消息类型</param>
        /// <param name="message">消息内容</param>
        /// <param name="usePost">是否使用Post方式</param>
        /// <param name="actionTypeOnChannelIsBusy">当信道忙时该如何处理</param>
        /// <param name="cMode">通信模式。指明该消息是选择直接发送，还是中继转发，或者选择自动选择模式。</param>
        /// <returns>如果发送失败就返回false</returns>
		public bool Send(string peerName, int informationType, byte[] message, bool usePost, ActionTypeOnChannelIsBusy actionTypeOnChannelIsBusy, ChannelMode cMode)
        {
            // A null target means the server, so it is replaced by ServerInfo.Name. Later the
            // comparison with that name sends it through the server branch.
            if (peerName == null)
                peerName = ServerInfo.Name;

            // The usePost flag only changes the message type; the same flag is also passed on to
            // the transport.
            int messageType;
            if (!usePost)
                messageType = this.MessageTypes.InformationBySend;
            else
                messageType = this.MessageTypes.InformationByPost;
            ChannelRequest group = this._channel.nrhqXo1qUW<BinaryInformationContract>(this.localPeerName, messageType, new BinaryInformationContract(informationType, message), peerName);
            // Server-bound messages always go through s7PQmHnPRS whatever cMode says. For example,
            // a null peer with ByP2PChannel still lands here.
            if (peerName == ServerInfo.Name || cMode == ChannelMode.TransferByServer)//直接由服务器转发
            {
                return this._transport.s7PQmHnPRS(group, usePost, actionTypeOnChannelIsBusy);
            }
            else if (cMode == ChannelMode.P2PChannelFirst)//自动选择模式
            {
                // P2PChannelFirst lets the transport's Send choose the route.
                return this._transport.Send(group, usePost, actionTypeOnChannelIsBusy);
            }
            else//P2P的方式发送
            {
                // Reached only for ByP2PChannel. When no peer channel exists, Discard is passed,
                // so the caller does not choose the outcome.
                return this._transport.SendByP2PChannel(group, ActionTypeOnNoP2PChannel.Discard, usePost, peerName, actionTypeOnChannelIsBusy);
            }
        }

        /// <summary>
        /// 经P2P通道发送信息。
        /// </summary>
        /// <param name="peerName">目标点名字</param>
        /// <param name="informationType">消息类型</param>
        /// <param name="message">消息内容</param>
        /// <param name="actionTypeOnNoP2PChannel">指示当目标P2P通道尚未建立时该如何处理</param>
        /// <param name="usePost">指示是否使用Post方式发送的标志</param>
        /// <param name="actionTypeOnChannelIsBusy">指示当信道忙时该如何处理</param>
        /// <returns>如果发送失败就返回false</returns>
        public bool SendByP2PChannel(string peerName, int informationType, byte[] message, ActionTypeOnNoP2PChannel actionTypeOnNoP2PChannel, bool usePost, ActionTypeOnChannelIsBusy actionTypeOnChannelIsBusy)
        {
            // Unlike Send, a null peerName is not replaced with the server name here, so the
            // target is used as given.
            int messageType;
            if (!usePost)
                messageType = this.MessageTypes.InformationBySend;
            else
                messageType = this.MessageTypes.InformationByPost;

            ChannelRequest group = this._channel.nrhqXo1qUW<BinaryInformationContract>(this.localPeerName, messageType, new BinaryInformationContract(informationType, message), peerName);
            // The caller chooses the behaviour for a missing P2P channel, unlike the Discard that
            // Send fixes.
            return this._transport.SendByP2PChannel(group, actionTypeOnNoP2PChannel, usePost, peerName, actionTypeOnChannelIsBusy);
        }

        /// <summary>
        /// 发送消息。
        /// 使用发送消息默认的通道发送。
        /// </summary>
        /// <param name="peerName">目标点名字</param>
        /// <param name="informationType">消息类型</param>
        /// <param name="message">消息内容</param>
		public void TransferByServer(string peerName, int informationType, byte[] message)
        {
            // Always uses InformationBySend and passes peerName unchanged, without the
            // null-to-server replacement used elsewhere.
            ChannelRequest group = this._channel.nrhqXo1qUW<BinaryInformationContract>(this.localPeerName, this.MessageTypes.InformationBySend, new BinaryInformationContract(informationType, message), peerName);
            // No result comes back from this call, so the caller cannot learn whether the send
            // failed.
            this._transport.pAXQXEs3Kw(group, null);
        }


        /// <summary>
        /// 保证信息肯定被送达目标点。
        /// </summary>
        /// <param name="peerName">目标点名字</param>
        /// <param name="informationType">消息类型</param>
        /// <param name="message">消息内容</param>
        public void SendCertainly(string peerName, int informationType, byte[] message)
        {
            if (peerName == null)
                peerName = ServerInfo.Name;

            // InformationNeedAck marks the message as needing a reply. MessageTypes.Ack, passed
            // next, is the reply type that GXoQa55cSi is given to wait for.
            ChannelRequest group = this._channel.nrhqXo1qUW<BinaryInformationContract>(this.localPeerName, this.MessageTypes.InformationNeedAck, new BinaryInformationContract(informationType, message), peerName);
            this._transport.GXoQa55cSi(group, this.MessageTypes.Ack);
        }

        /// <summary>
        /// 保证信息肯定被送达目标点，并在收到Ack后回调。
        /// </summary>
        /// <param name="peerName">目标点地址</param>
        /// <param name="informationType">消息类型</param>
        /// <param name="message">消息内容</param>
        /// <param name="handler">处理Peer发送回来的Ack</param>
        /// <param name="tag">搭载在回调函数中，会原样返回</param>
        public void SendCertainly(string peerName, int informationType, byte[] message, ResultHandler handler, object tag)
        {
            if (peerName == null)
                peerName = ServerInfo.Name;

            ChannelRequest group = this._channel.nrhqXo1qUW<BinaryInformationContract>(this.localPeerName, this.MessageTypes.InformationNeedAck, new BinaryInformationContract(informationType, message), peerName);
            // The caller's handler and tag travel as the state object t and are unpacked inside
            // the lambda instead of being captured.
            this._transport.GXoQa55cSi(group, this.MessageTypes.Ack, (ex, q, t) =>
            {
                CallbackState<ResultHandler> cbS = (CallbackState<ResultHandler>)t;

                // Success is reported as ex == null, so the handler gets only a bool and not the
                // exception itself. A null handler makes the callback a no-op.
                if (cbS.Handler != null)
                    cbS.Handler(ex == null, cbS.Tag);
            }, new CallbackState<ResultHandler>(handler, tag));
        }

        /// <summary>
        /// 发送二进制数据流。
        /// 使用发送消息默认的通道发送。
        /// </summary>
        /// <param name="peerName">目标点名字</param>
        /// <param name="informationType">消息类型</param>
        /// <param name="blob">Blob</param>
        /// <param name="chunkSize">分块大小</param>
        public void SendBlob(string peerName, int informationType, byte[] blob, int chunkSize)
        {
            // Chains to the overload that adds automatic routing, which in turn adds the
            // BlobInformation message type.
            this.SendBlob(peerName, informationType, blob, chunkSize,ChannelMode.P2PChannelFirst);
        }

        /// <summary>
        /// 发送二进制数据流。
        /// </summary>
        /// <param name="peerName">目标点名字</param>
        /// <param name="informationType">消息类型</param>
        /// <param name="blob">待发送的数据</param>
        /// <param name="chunkSize">分块大小</param>
        /// <param name="channelMode">通道选择</param>
        public void SendBlob(string peerName, int informationType, byte[] blob, int chunkSize, ChannelMode channelMode)
        {
            this.SendBlob(peerName, informationType, blob, chunkSize, channelMode, (int)this.MessageTypes.BlobInformation);
        }

        /// <summary>
        /// 发送二进制数据流。
        /// </summary>
        /// <param name="peerName">目标点名字</param>
        /// <param name="informationType">消息类型</param>
        /// <param name="blob">待发送的数据</param>
        /// <param name="chunkSize">分块大小</param>
        /// <param name="channelMode">通道选择</param>
        /// <returns>消息的ID；数据为空时返回-1</returns>
        private int SendBlob(string peerName, int informationType, byte[] blob, int chunkSize, ChannelMode channelMode, int messageType)
        {
            // A null or empty blob sends nothing and returns -1, so callers see -1 rather than an
            // exception.
            if (blob == null || blob.Length == 0)
                return -1;
            // This check must run before the count division below, where a zero chunk size would
            // throw DivideByZeroException.
            if (chunkSize <= 0)
                throw new ArgumentException("分块大小必须为正数.");
            if (peerName == null)
                peerName = ServerInfo.Name;

            // Every fragment of this blob carries the same counter value, so the receiver can
            // group them.
            int messageID = Interlocked.Increment(ref this.messageID);

            // Ceiling division. For example, 2500 bytes in chunks of 1200 gives 2500/1200 = 2, and
            // the remainder of 100 raises the count to 3.
            int count = blob.Length / chunkSize;
            if (blob.Length % chunkSize > 0)
                count++;

            int returnMessageID = 0;

            // Fragments go out one at a time in index order. An exception on a later fragment
            // leaves the earlier ones already sent.
            for (int i = 0; i < count; i++)
            {
                // Checked on every fragment, so losing the connection mid-blob stops the loop.
                // Only ByP2PChannel may proceed without a server connection.
                if (this._transport.Connected.Value == false && channelMode != ChannelMode.ByP2PChannel)//还未连接到服务器
                {
                    throw new Exception("转发发送Blob时，即使是发送给服务器也应当指定目标点为null，而不是String.Empty或其他任何值.");
                }

                byte[] b;
                // Only the last fragment is shorter. In the 2500-byte example, indexes 0 and 1 get
                // 1200 bytes and index 2 gets 2500 - 2*1200 = 100.
                if (i < count - 1)
                    b = new byte[chunkSize];
                else
                    b = new byte[blob.Length - i * chunkSize];
                Buffer.BlockCopy(blob, i * chunkSize, b, 0, b.Length);

                // The fragment records the blob ID, its index and whether it is the final piece (i
                // == count - 1), so the receiver can order the pieces and know when they end.
                BlobFragmentContract fragment = new BlobFragmentContract(messageID, informationType, i, b, i == count - 1);
                ChannelRequest group = this._channel.nrhqXo1qUW<BlobFragmentContract>(this.localPeerName, messageType, fragment, peerName);
                // Overwritten on each pass, so the value returned is the header message ID of the
                // last fragment's request, not the counter value above.
                returnMessageID = group.Header.MessageID;

                bool sendSucessful;
                if (peerName == ServerInfo.Name || channelMode == ChannelMode.TransferByServer)
                {
                    // Blob fragments are always sent with usePost false and Continue on a busy
                    // channel, whatever the route.
                    sendSucessful = this._transport.s7PQmHnPRS(group, false, ActionTypeOnChannelIsBusy.Continue);
                }
                else if (channelMode == ChannelMode.P2PChannelFirst)
                {
                    sendSucessful = this._transport.Send(group, false, ActionTypeOnChannelIsBusy.Continue);
                }
                else
                {
                    sendSucessful = this._transport.SendByP2PChannel(group, ActionTypeOnNoP2PChannel.Discard, false, peerName, ActionTypeOnChannelIsBusy.Continue);
                }
                // Any fragment that fails aborts the remaining fragments with an exception instead
                // of returning false.
                if (!sendSucessful)
                    throw new Exception("消息发送失败.");
            }

            return returnMessageID;
        }

        /// <summary>
        /// 发送二进制数据查询，并同步等待答复。
        /// 使用服务器转发的方式。
        /// </summary>
        /// <param name="queryTag">查询关键字</param>
        /// <param name="blob">待发送的数据</param>
        /// <returns>答复的数据</returns>
        public byte[] QueryBlob(int queryTag, byte[] blob)
        {
            // The query goes through the server in 1200-byte chunks under the BlobQuery type. The
            // returned header ID is the key the reply must be stored under. For an empty blob,
            // SendBlob returns -1 without sending.
            int messageID = this.SendBlob(null, queryTag, blob, 1200, ChannelMode.TransferByServer, (int)this.MessageTypes.BlobQuery);
            // The clock starts after all fragments are sent, so sending time does not count
            // against the timeout.
            DateTime start = DateTime.Now;
            while (true)
            {
                // The loop ends as soon as OnReceiceBlobFragment has stored an entry under this
                // ID, possibly from another thread.
                if (this.smallKBlobDic.Contains(messageID))
                {
                    break;
                }
                // Polls every 5 ms. The timeout limit is read again from the transport on each
                // pass.
                Thread.Sleep(5);
                TimeSpan span = DateTime.Now - start;
                // For example, with TimeoutSec of 10, the wait gives up once 10 seconds have
                // passed since start, even if a reply arrives later.
                if (span.TotalSeconds >= this._transport.sTjQ0L8Srj().TimeoutSec)
                {
                    throw new TimeoutException("一小块Blob数据接收超时");
                }
            }

            // The reply is read and then removed from the store, so smallKBlobDic does not keep
            // replies after they are returned.
            byte[] returnValue = this.smallKBlobDic.Get(messageID);
            this.smallKBlobDic.Remove(messageID);
            return returnValue;
        }

        #region 请求/响应 消息对
        /// <summary>
        /// 向某个Peer发送请求消息，并同步获得答复。
        /// </summary>
        /// <param name="peerName">目标Peer的名称（为null时发往服务器）</param>
        /// <param name="informationType">查询类型</param>
        /// <param name="message">消息内容</param>
        /// <returns>答复的信息内容</returns>
        public byte[] Query(string peerName, int informationType, byte[] message)
        {
            // Null again means the server. The peer name used in the error message below is the
            // replaced value.
            if (peerName == null)
                peerName = ServerInfo.Name;
            ChannelRequest group = this._channel.nrhqXo1qUW<BinaryInformationContract>(this.localPeerName, this.MessageTypes.Request, new BinaryInformationContract(informationType, message), peerName);
            // This call returns the reply request, which is then passed to RMuqsyoiOy to get a
            // contract from it.
            ChannelRequest responseGroup = this._transport.GXoQa55cSi(group, this.MessageTypes.Response);

            BinaryInformationContract response = this._channel.RMuqsyoiOy<BinaryInformationContract>(responseGroup);
            // A null contract means the reply could not be read as a BinaryInformationContract.
            // That is raised as HandingException, not returned as null.
            if (response == null)
                throw new HandingException(string.Format("未收到指定Peer的响应。消息类型错误，Peer名称：{0} 信息类型：{1}", peerName, informationType));

            return response.Content;
        }

        /// <summary>
        /// 向某个Peer发送请求消息，并异步获得答复。
        /// </summary>
        /// <param name="peerName">目标Peer的名称（为null时发往服务器）</param>
        /// <param name="informationType">查询类型</param>
        /// <param name="message">消息内容</param>
        /// <param name="handler">处理Peer发送回来的答复</param>
        /// <param name="tag">搭载在回调函数中，会原样返回</param>
        public void Query(string peerName, int informationType, byte[] message, CallbackHandler handler, object tag)
        {
            if (peerName == null)
                peerName = ServerInfo.Name;
            ChannelRequest group = this._channel.nrhqXo1qUW<BinaryInformationContract>(this.localPeerName, this.MessageTypes.Request, new BinaryInformationContract(informationType, message), peerName);
            // The reply is decoded inside the callback, so any failure is passed on as the ex
            // argument rather than thrown.
            this._transport.GXoQa55cSi(group, this.MessageTypes.Response, (ex, q, t) =>
            {
                CallbackState<CallbackHandler> cbS = (CallbackState<CallbackHandler>)t;

                byte[] response = null;
                // Decoding runs only when the transport reported no error. Otherwise response
                // stays null and the transport's exception is forwarded.
                if (ex == null)
                {
                    BinaryInformationContract resp = this._channel.RMuqsyoiOy<BinaryInformationContract>(q);
                    // An unreadable reply becomes a HandingException handed to the handler
                    // alongside a null response.
                    if (resp == null)
                        ex = new HandingException("消息类型错误");
                    else
                        response = resp.Content;
                }

                // The handler always gets the exception slot, the response slot and the original
                // tag. A null handler means the result is dropped.
                if (cbS.Handler != null)
                    cbS.Handler(ex, response, cbS.Tag);
            }, new CallbackState<CallbackHandler>(handler, tag));
        }
        #endregion 请求/响应 消息对

        #region 特殊方法
        /// <summary>
        /// 发送带标签的Blob
        /// </summary>
        internal void SendTagged(string peerName, int informationType, byte[] fingerprint, string fingerprintTag, int queryTag)
        {
            if (peerName == null)
                peerName = ServerInfo.Name;
            // The fingerprint and its tag are packed into one contract and serialized into a
            // single byte array, which is then sent as a blob.
            BlobAndTagContract btc = new BlobAndTagContract(fingerprint, fingerprintTag);
            byte[] b = CompactPropertySerializer.Default.Serialize(btc);//Blob属性到序列化后的属性数据
            // The fourth argument fills SendBlob's chunkSize, so queryTag sets the fragment size
            // here, and a value of zero or below throws ArgumentException.
            this.SendBlob(peerName, informationType, b, queryTag, ChannelMode.P2PChannelFirst, (int)this.MessageTypes.BlobByRapidEngine);
        }
        #endregion 特殊方法
        /// <summary>
        /// 发送信息给服务器。
        /// </summary>
        /// <param name="informationType">消息类型</param>
        /// <param name="message">消息的二进制表示</param>
        public void Send(int informationType, byte[] message)
        {
            // A null peer name reaches the full Send overload, which maps it to ServerInfo.Name.
            this.Send(null, informationType, message);
        }

        /// <summary>
        /// 发送信息。
        /// </summary>
        /// <param name="peerName">目标点名字</param>
        /// <param name="informationType">消息类型</param>
        /// <param name="message">消息的二进制表示</param>
        public void Send(string peerName, int informationType, byte[] message)
        {
            // Defaults to no Post and Continue when the channel is busy, then adds automatic
            // routing through the next overload.
            this.Send(peerName, informationType, message, false, ActionTypeOnChannelIsBusy.Continue);
        }

        /// <summary>
        /// 向服务器发送请求消息，并同步获得答复。
        /// </summary>
        /// <param name="informationType">消息类型</param>
        /// <param name="message">消息内容</param>
        /// <returns>答复的信息内容</returns>
        public byte[] Query(int informationType, byte[] message)
        {
            // A null peer makes the synchronous Query target the server, and its errors reach the
            // caller unchanged.
            return this.Query(null, informationType, message);
        }
        #endregion
    }
}
