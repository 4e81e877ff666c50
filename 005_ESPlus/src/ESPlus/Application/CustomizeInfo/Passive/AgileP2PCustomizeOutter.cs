/*
 * Chooses, for each destination user, whether custom data goes over a direct P2P channel or
 * through the server, by pinging both routes and preferring P2P only when it answers no slower.
 * The per-user choice lives in p2pChannelUsingManager. Initialize fills it from the channels
 * already open, and the P2P controller's open, close and all-closed events then add, remove or
 * clear entries. An optional AgileCycleEngine re-probes the entries on each cycle through
 * EngineAction, and SwitchChannel flips a stored choice by hand. Send and SendBlob read the choice
 * to pick one fixed channel mode before passing the call to the wrapped ICustomizeOutter, so
 * Initialize must run before them.
 */
namespace ESPlus.Application.CustomizeInfo.Passive
{
    using ESBasic;
    using ESBasic.ObjectManagement.Managers;
    using ESBasic.Threading.Engines;
    using ESPlus.Application.P2PSession.Passive;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// 自动切换的P2P通道
    /// 首先通过P2P通道询问，如果得到的回复时间比服务器转发还要慢，转换为不使用P2P通道。
    /// </summary>
    public class AgileP2PCustomizeOutter : IEngineActor
    {
        /// <summary>
        /// Maps a destination user ID to true when P2P is the chosen route; closing a channel
        /// removes its user's key, and SwitchChannel changes only keys that already exist.
        /// </summary>
        private ObjectManager<string, bool> p2pChannelUsingManager;
        private ICustomizeOutter customizeOutter;
        private P2PSession.Passive.IP2PController p2PController;
        private ESPlus.Application.Basic.Passive.IBasicOutter basicOutter;
        private AgileCycleEngine agileCycleEngine;
        /// <summary>
        /// Read only in Initialize, so set it before that call; changing it afterwards neither
        /// starts the probe engine nor changes its timing.
        /// </summary>
        private int pingTestSpanInSecs;

        #region IEngineActor Members

        /// <summary>
        /// 引擎处理一次循环.
        /// </summary>
        /// <returns></returns>
        public bool EngineAction()
        {
            // Each cycle re-probes every tracked user and stores the new result, so a choice made
            // by SwitchChannel lasts only until the next probe.
            List<string> l = p2pChannelUsingManager.GetKeyList();
            foreach (string userID in l)
            {
                bool b = IsP2PChannelFaster(userID);
                p2pChannelUsingManager.Add(userID, b);
            }
            return true;
        }

        #endregion

        /// <summary>
        /// 探测时间间隔（秒），小于等于0表示不使用主动探测。
        /// </summary>
        public int PingTestSpanInSecs
        {
            get { return pingTestSpanInSecs; }
            set { pingTestSpanInSecs = value; }
        }

        #region Initialize

        /// <summary>
        /// 初始化.
        /// </summary>
        /// <param name="_customizeOutter"></param>
        /// <param name="_p2PController"></param>
        /// <param name="_basicOutter"></param>
        public void Initialize(ICustomizeOutter _customizeOutter, P2PSession.Passive.IP2PController _p2PController, ESPlus.Application.Basic.Passive.IBasicOutter _basicOutter)
        {
            customizeOutter = _customizeOutter;
            p2PController = _p2PController;
            basicOutter = _basicOutter;
            // The handlers are attached before the snapshot of existing channels is taken below,
            // and each user in the snapshot is probed at once.
            p2PController.P2PChannelOpened += new CbGeneric<P2PChannelState>(OnP2PChannelOpened);
            p2PController.P2PChannelClosed += new CbGeneric<P2PChannelState>(OnP2PChannelClosed);
            p2PController.AllP2PChannelClosed += new CbGeneric(OnAllP2PChannelClosed);

            Dictionary<string, P2PChannelState> d = p2PController.GetP2PChannelState();
            foreach (P2PChannelState p2PChannelState in d.Values)
            {
                bool b = IsP2PChannelFaster(p2PChannelState.DestUserID);
                p2pChannelUsingManager.Add(p2PChannelState.DestUserID, b);
            }

            // With a span of zero or less no engine is created, so choices change only when a
            // channel opens or SwitchChannel is called.
            if (pingTestSpanInSecs > 0)
            {
                agileCycleEngine = new AgileCycleEngine(this);
                agileCycleEngine.DetectSpanInSecs = pingTestSpanInSecs;
                agileCycleEngine.Start();
            }
        }

        #endregion
        #region Respond to Events

        private void OnAllP2PChannelClosed()
        {
            p2pChannelUsingManager.Clear();
        }

        private void OnP2PChannelClosed(P2PChannelState p2PChannelState)
        {
            p2pChannelUsingManager.Remove(p2PChannelState.DestUserID);
        }

        private void OnP2PChannelOpened(P2PChannelState p2PChannelState)
        {
            bool b = IsP2PChannelFaster(p2PChannelState.DestUserID);
            p2pChannelUsingManager.Add(p2PChannelState.DestUserID, b);
        }

        #endregion
        #region  Detect

        /// <summary>
        /// Pings the peer through the server first, then over P2P, and favours P2P on a tie: 40 and
        /// 40 gives true, while server 40 with P2P 41 gives false. An exception from either ping
        /// yields false, which routes that user through the server.
        /// </summary>
        private bool IsP2PChannelFaster(string destUserID)
        {
            try
            {
                int timeForServer = basicOutter.PingByServer(destUserID);
                int timeForP2PChannel = basicOutter.PingByP2PChannel(destUserID);
                return timeForP2PChannel <= timeForServer;
            }
            catch (Exception)
            {
                return false;
            }
        }

        #endregion

        #region  Switch Channel

        /// <summary>
        /// 转换想要使用的信道类型.
        /// </summary>
        /// <param name="destUserID"></param>
        public void SwitchChannel(string destUserID)
        {
            // Users without a tracked P2P channel are ignored, so this never creates an entry.
            if (p2pChannelUsingManager.Contains(destUserID))
            {
                bool b = p2pChannelUsingManager.Get(destUserID);
                p2pChannelUsingManager.Add(destUserID, !b);
            }
        }

        #endregion

        #region Is Using P2PChannel

        /// <summary>
        /// 是否正在使用p2P通道.
        /// </summary>
        /// <param name="destUserID"></param>
        /// <returns></returns>
        public bool IsUsingP2PChannel(string destUserID)
        {
            return p2pChannelUsingManager.Get(destUserID);
        }

        #endregion

        #region Is Exist P2PChannel

        /// <summary>
        /// 是否存在P2P通道
        /// </summary>
        /// <param name="destUserID"></param>
        /// <returns></returns>
        public bool IsExistP2PChannel(string destUserID)
        {
            return p2pChannelUsingManager.Contains(destUserID);
        }

        #endregion

        #region  Send

        /// <summary>
        /// 数据发送
        /// </summary>
        /// <param name="targetUserID">目标</param>
        /// <param name="informationType">信息类型</param>
        /// <param name="info">相关数据</param>
        /// <param name="post">是否httpPost优先</param>
        /// <param name="action">当信道忙时的对策</param>
        public void Send(string targetUserID, int informationType, byte[] info, bool post, SelneVex.ActionTypeOnChannelIsBusy action)
        {
            ChannelMode channelMode;
            // The stored choice selects OnlyP2PChannel or OnlyServerChannel, so the wrapped outter
            // gets one fixed route per call.
            if (p2pChannelUsingManager.Get(targetUserID))
            {
                channelMode = ChannelMode.OnlyP2PChannel;
            }
            else
            {
                channelMode = ChannelMode.OnlyServerChannel;
            }
            customizeOutter.Send(targetUserID, informationType, info, post, action, channelMode);
        }

        public void SendBlob(string targetUserID, int informationType, byte[] blobInfo, int fragmentSize)
        {
            ChannelMode channelMode;
            if (p2pChannelUsingManager.Get(targetUserID))
            {
                channelMode = ChannelMode.OnlyP2PChannel;
            }
            else
            {
                channelMode = ChannelMode.OnlyServerChannel;
            }
            // Uses the same route choice as Send and passes a null progress observer.
            customizeOutter.SendBlob(targetUserID, informationType, blobInfo, fragmentSize, channelMode, (SelneVex.IProgressObserver)null);
        }

        #endregion
    }
}
