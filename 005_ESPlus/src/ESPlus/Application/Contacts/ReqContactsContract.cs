namespace ESPlus.Application.Contacts
{
    /// <summary>
    /// 好友请求
    /// </summary>
    public class ReqContactsContract
    {
        /// <summary>
        /// 只获取在线列表
        /// </summary>
        public bool JustOnline { get; set; }

        /// <summary>
        /// 标签
        /// </summary>
        public string Tag { get; set; }
    }
}
