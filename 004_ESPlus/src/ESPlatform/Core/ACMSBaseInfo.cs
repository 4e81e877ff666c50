using System;

namespace ESPlatform.Core
{
    [Serializable]
    public class AcmsBaseInfo
    {
        private int messageHeaderLen;
        /// <summary>
        /// Message header length of UserInfo/DataInfo/ControlInfo/FileInfo. The default value is 48.
        /// </summary>
        public int MessageHeaderLen
        {
            get { return messageHeaderLen; }
            set { messageHeaderLen = value; }
        }

        private int maxLengthOfMessage;
        /// <summary>
        /// 200MB by default.
        /// </summary>
        public int MaxLengthOfMessage
        {
            get { return maxLengthOfMessage; }
            set { maxLengthOfMessage = value; }
        }
    }

}
