/*
 * Holds one client connection's state: its stream, remote endpoint, login state, user ID and
 * client type. The constructor creates a PortWatcher queue from the remote port, and each item it
 * dequeues goes to the receive callback together with this session. RegisterUser and
 * UnregisterUser share a lock and keep a total count and per-action-type counts of enqueued
 * actions. ChannelIsBusy compares that total with the configured maximum. If decrements outnumber
 * increments, the counts are reset to zero instead of going negative.
 */
using System;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.IO;
using SelneVex;
using ESBasic.ObjectManagement.Managers;

namespace App.Network.Sessions
{
    abstract class ClientSession : ChannelHost
    {
        private long messageReceiveCount;
        private int maxProcessReceivedDataCount;
        private ESBasic.CbGeneric<ChannelHost, MessageModels.Message> receiveDataCallback;
        private ObjectManager<string, int> actionTypeQueueCount;
        private App.Network.Ports.PortWatcher pingPongLatencyMonitor;
        private DateTime activeTime;
        private bool isClosing;
        private Stream stream;
        private ChannelState userState;
        private IPEndPoint ipEp;
        private string userName;
        private int receiveActionQueueCount;
        private ClientType clientType;
        private object locker;

        public ClientSession(Stream stream, IPEndPoint ipEp, ESBasic.CbGeneric<ChannelHost, 
            MessageModels.Message> callback, int maxProcessReceivedDataCount)
        {
            this.messageReceiveCount = 0;
            this.actionTypeQueueCount = new ESBasic.ObjectManagement.Managers.ObjectManager<string, int>();
            this.activeTime = DateTime.Now;
            this.isClosing = false;

            // These defaults are set first, and the constructor arguments below then overwrite the
            // stream field.
            this.stream = null;
            this.userState = default(ChannelState);
            this.receiveActionQueueCount = 0;
            this.clientType = ClientType.DotNET;
            this.locker = new object();

            this.stream = stream;
            this.ipEp = ipEp;
            this.receiveDataCallback = callback;
            this.maxProcessReceivedDataCount = maxProcessReceivedDataCount;

            // ipEp must be non-null here because its Port is read. The queue calls
            // OnMessageDequeued for each item it hands back.
            this.pingPongLatencyMonitor = new App.Network.Ports.PortWatcher(OnMessageDequeued, ipEp.Port);
        }

        /// <summary>
        /// Passes this session as the channel so the shared callback can tell which connection the
        /// message came from.
        /// </summary>
        private void OnMessageDequeued(MessageModels.Message item)
        {
            this.receiveDataCallback(this, item);
        }

        #region 属性实现
        public App.Network.Ports.PortWatcher GetListener()
        {
            return this.pingPongLatencyMonitor;
        }

        public bool HasMessages()   //是否已经收到过消息.
        {
            return this.messageReceiveCount > 0;
        }

        /// <summary>
        /// The base version leaves the bytes unchanged. An override can change the array or replace
        /// it through ref.
        /// </summary>
        public virtual void Transform(ref byte[] command) { }

        public void MessageReceived()
        {
            // Interlocked keeps increments from being lost when several threads report received
            // messages at once.
            Interlocked.Increment(ref this.messageReceiveCount);
        }

        public DateTime GetLastActivity() { return this.activeTime; }

        public bool IsPaused() { return this.isClosing; }

        public void SetPaused(bool value) { this.isClosing=value; }

        public Stream GetStream()
        {
            return this.stream;
        }
        public void SetStream(Stream st)
        {
            this.stream = st;
        }

        public ChannelState GetState() { return this.userState; }
        public void SetState(ChannelState value)
        {
            this.userState = value;
        }

        public IPEndPoint GetRemoteEndPoint() { return this.ipEp; }
        #endregion

        #region 属性:
        public string UserID
        {
            get { return this.userName; }
        }

        public void SetUserId(string value)
        {
            this.userName = value;
            // Setting a user ID also marks the channel as logged in.
            this.userState = ChannelState.Logined;
        }

        public bool VerifyUser(string userID)
        {
            // A session with no user set yet (null) accepts any ID, so this passes for every
            // caller before login.
            return this.userName == userID || this.userName == null;
        }
        
        public int GetActiveCount() //返回接收队列的当前数据量
        {
            return this.receiveActionQueueCount;
        }

        public ClientType GetClientType() { return this.clientType; }

        public void SetClientType(ClientType value) { this.clientType = value; }

        public void RegisterUser(string actionType)    //自增,表示某个Action入队
        {
            lock (this.locker)
            {
                // A null action type counts only toward the total.
                if (actionType != null)
                {
                    int tempCount = this.actionTypeQueueCount.Get(actionType);
                    tempCount++;
                    // The stored per-type value is read, incremented and written back with Add.
                    this.actionTypeQueueCount.Add(actionType, tempCount);
                }

                this.receiveActionQueueCount++;
            }
        }

        public void UnregisterUser(string actionType)    //自减，然后判断，是否为0，或者小于0
        {
            lock (this.locker)
            {
                // The total is decremented even for a null action type.
                this.receiveActionQueueCount--;

                if (actionType != null)
                {
                    int temp = this.actionTypeQueueCount.Get(actionType);
                    temp--;
                    this.actionTypeQueueCount.Add(actionType, temp);
                    // Example: with a stored count of 0, temp becomes -1 and is written, then
                    // overwritten with 0 here.
                    if (temp < 0)    //某个类型的队列错误,需要清空该类型的队列
                    {
                        this.actionTypeQueueCount.Add(actionType, 0);
                    }
                }

                // Example: a total of 0 followed by one UnregisterUser gives -1, which is reset to
                // 0.
                if (this.receiveActionQueueCount < 0)   //总体错了.需要清空队列
                {                    
                    this.receiveActionQueueCount = 0;	//全部清空
                }
            }         
        }

        public int GetUserCount(string actionType)
        {           
            // This read is not taken under the lock, so it may race with a concurrent RegisterUser
            // or UnregisterUser.
            if (actionType == null)//计算总数
            {
                return this.receiveActionQueueCount;
            }

            return this.actionTypeQueueCount.Get(actionType);           
        }

        public bool ChannelIsBusy
        {
            get
            {
                // A negative maximum turns off the busy check.
                if (this.maxProcessReceivedDataCount < 0)
                {
                    return false;
                }
                else
                {
                    // Strictly greater: with a maximum of 10, a count of 10 is not busy and 11 is.
                    // A maximum of 0 makes the channel busy from the first pending action.
                    return this.receiveActionQueueCount > this.maxProcessReceivedDataCount;
                }
            }            
        }

        #endregion       
    }
}
