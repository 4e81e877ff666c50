/*
 * Two contracts about a group's tag. SetGroupTagContract holds a group ID and a new tag.
 * GroupTagChangedNotifyContract carries the same pair plus the operator's ID, so members can be
 * told who changed it. Unlike in RecruitOrFireContract, the operator ID here has no initial value,
 * so it is null unless the constructor or the property sets it.
 */
namespace ESPlus.Application.DynamicGroup
{
    /// <summary>
    /// 设置群标签的合约
    /// </summary>
    public class SetGroupTagContract
    {
        private string groupID;
        private string tag;

        public SetGroupTagContract()
        {
        }

        public SetGroupTagContract(string groupID, string tag)
        {
            this.groupID = groupID;
            this.tag = tag;
        }
        

        /// <summary>
        /// 群ID
        /// </summary>
        public string GroupID
        {
            get { return groupID; }
            set { groupID = value; }
        }
        /// <summary>
        /// 标签
        /// </summary>
        public string Tag
        {
            get { return tag; }
            set { tag = value; }
        }
      

        
    }

    /// <summary>
    /// 群标签改变后用此合约通知各成员
    /// </summary>
    public class GroupTagChangedNotifyContract
    {
        private string groupID;
        private string tag;
        private string operatorID;

        public GroupTagChangedNotifyContract()
        {
        }

        /// <summary>
        /// Arguments are stored without checks, so a null tag stays null rather than becoming an
        /// empty string.
        /// </summary>
        public GroupTagChangedNotifyContract(string groupID, string tag, string operatorID)
        {
            this.groupID = groupID;
            this.tag = tag;
            this.operatorID = operatorID;
        }

        /// <summary>
        /// 群ID
        /// </summary>
        public string GroupID
        {
            get { return groupID; }
            set { groupID = value; }
        }
        /// <summary>
        /// 标签
        /// </summary>
        public string Tag
        {
            get { return tag; }
            set { tag = value; }
        }
        /// <summary>
        /// 操作员ID
        /// </summary>
        public string OperatorID
        {
            get { return operatorID; }
            set { operatorID = value; }
        }

    }

}
