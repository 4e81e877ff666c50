/*
 * Holds the ID of one transfer session in a single property that stores and returns the value
 * unchanged, with nothing else attached.
 */
using ESBasic;
using ESPlus.Rapid;
using SelneVex;

namespace ESPlus.Application.FileTransfering
{
    /// <summary>
    /// 仅用于跟发送者（主动方）进行通知
    /// </summary>
    public class SingleFileNotifyContract
    {
        private string projectID;
        /// <summary>
        /// 唯一标识一次消息传输过程和消息会话
        /// </summary>
        public string ProjectID { 
			get { return projectID; }
			set { projectID = value; }
		}
    }
}
