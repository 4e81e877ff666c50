/*
 * Carries the answer to a session offer: the session's ID, whether it was accepted, and the client
 * type that gave the answer. Each property only reads or writes its backing field.
 */
using ESBasic;
using ESPlus.Rapid;
using SelneVex;
using ESBasic.Logger;

namespace ESPlus.Application.FileTransfering
{
    public class AnswerOnOtherDeviceNotifyContract
    {
        private string projectID;
        /// <summary>
        /// 唯一标识一次消息传输过程和消息会话
        /// </summary>
        public string ProjectID { 
			get { return projectID; }
			set { projectID = value; }
		}
        private bool agree;
        /// <summary>
        /// 是否接听
        /// </summary>
        public bool Agree { 
			get { return agree; }
			set { agree = value; }
		}
        private ClientType answerClientType;
        /// <summary>
        /// 接听者的客户端类型
        /// </summary>
        public ClientType AnswerClientType { 
			get { return answerClientType; }
			set { answerClientType = value; }
		}
    }
}
