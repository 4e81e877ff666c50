/*
 * Describes a contacts query: whether to return only online users, plus a free-form tag string.
 */
namespace ESPlus.Application.Contacts
{
    public class ReqContactsContract
    {
        public ReqContactsContract()
        {
        }

        public ReqContactsContract(bool justOnline, string tag)
        {
            this.justOnline = justOnline;
            this.tag = tag;
        }

        private bool justOnline;
        /// <summary>
        /// 是否只获取在线用户
        /// </summary>
        public bool JustOnline
        {
            get { return justOnline; }
            set { justOnline = value; }
        }

        /// <summary>
        /// Defaults to an empty string instead of null, though the two-argument constructor can
        /// still store null.
        /// </summary>
        private string tag = "";

        public string Tag
        {
            get { return tag; }
            set { tag = value; }
        }
    }
}
