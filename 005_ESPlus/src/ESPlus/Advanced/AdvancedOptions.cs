/*
 * Adds two on/off switches to the options inherited from BaseOptions: one for peer-to-peer
 * listening and one for an asynchronous message queue. Both are false until set.
 */
using ESBasic.Logs;
using SelneVex.Clients.RequestResponse;
using SelneVex.Clients.SecurityLink;
using ESBasic.ObjectManagement.Managers;
using ESPlus.Application.Basic.Passive;
using ESPlus.Clients;
using ESPlus.Serialization;
using ESPlus.Logging;
using ESPlus.Rapid;
using ESPlus.Security.EncryptionAndDecryption;
using ESPlus.Security.EncryptionAndDecryption.Symmetric;

namespace ESPlus.Advanced
{
    /// <summary>
    /// 表示一个ESPlusClient高级功能选项集。
    /// </summary>
    public class AdvancedOptions : BaseOptions 
    {
        /// <summary>
        /// Backs P2PEnabled; the property reads and writes this field without any checks.
        /// </summary>
        private bool listenEnabled;
        /// <summary>
        /// 是否开启点对点Listen监听功能。
        /// </summary>
        public bool P2PEnabled
        {
            get { return this.listenEnabled; }
            set { this.listenEnabled = value; }
        }

        /// <summary>
        /// Backs AsynMessageQueueEnabled in the same way.
        /// </summary>
        private bool asynQueue;
        /// <summary>
        /// 是否传输队列，即异步消息队列。
        /// </summary>
        public bool AsynMessageQueueEnabled
        {
            get { return this.asynQueue; }
            set { this.asynQueue = value; }
        }
    }
}
