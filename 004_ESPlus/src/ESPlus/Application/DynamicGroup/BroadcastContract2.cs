/*
 * A plain data holder for a broadcast aimed at one group. It carries the group's ID, an integer
 * information type, a raw byte payload and a tag string. Its properties only read and write their
 * backing fields, so no value is checked, copied or given a default. The parameterless constructor
 * leaves every field null or zero, and the four-argument constructor fills all four fields from
 * its arguments.
 */
namespace ESPlus.Application.DynamicGroup
{
    /// <summary>
    /// 广播信息合约
    /// </summary>
    public class BroadcastContract2
    {
        /// <summary>
        /// 对应的SessionID
        /// </summary>
        private string groupID;
        /// <summary>
        /// 信息类型
        /// </summary>
        private int informationType;
        /// <summary>
        /// 内容
        /// </summary>
        private byte[] content;
        /// <summary>
        /// 设置群群标签时客户端的标签
        /// </summary>
        private string tag;

        /// <summary>
        /// 对应的SessionID
        /// </summary>
        public string GroupID
        {
            get { return groupID; }
            set { groupID = value; }
        }
        /// <summary>
        /// 信息类型
        /// </summary>
        public int InformationType
        {
            get { return informationType; }
            set { informationType = value; }
        }
        /// <summary>
        /// 内容
        /// </summary>
        public byte[] Content
        {
            // The getter returns the same array the field holds, so a caller who changes its bytes
            // also changes this contract's content.
            get { return content; }
            set { content = value; }
        }
        /// <summary>
        /// 设置群群标签时客户端的标签
        /// </summary>
        public string Tag
        {
            get { return tag; }
            set { tag = value; }
        }

        public BroadcastContract2()
        {
        }

        public BroadcastContract2(string groupID, int informationType, byte[] content, string tag)
        {
            this.groupID = groupID;
            this.informationType = informationType;
            this.content = content;
            this.tag = tag;
        }
    }
}
