/*
 * Holds a message bound for one login ID, plus posting bookkeeping: a token for the posting
 * record, a count of discarded postings, and a flag for whether this forwarding depends on an
 * earlier posted record. Every member is a plain field with no checks, so a null message, ID or
 * token is stored as given.
 */
namespace ESPlatform.Core
{
    public class TransferedDependentMessageContract
    {
        private byte[] msg;
        /// <summary>
        /// The content of the message.
        /// </summary>
        public byte[] Msg
        {
            get { return msg; }
            set { msg = value; }
        }

        private string destLoginID;
        /// <summary>
        /// The destination LoginID.
        /// </summary>
        public string DestLoginID
        {
            get { return destLoginID; }
            set { destLoginID = value; }
        }

        private string token4RecordPosting;
        public string Token4RecordPosting
        {
            get { return token4RecordPosting; }
            set { token4RecordPosting = value; }
        }

        private int discardPostingCount;
        public int DiscardPostingCount
        {
            get { return discardPostingCount; }
            set { discardPostingCount = value; }
        }

        private bool dependOnPre;//依赖前驱发布的记录的内部转发。
        public bool DependOnPre
        {
            get { return dependOnPre; }
            set { dependOnPre = value; }
        }
    }
}
