/*
 * Two notices about a change in a group's membership. GroupNotifyContract names the group only by
 * its ID together with the affected user's ID. GroupNotifyContract2 carries a full GroupInfo in
 * place of the ID, so the receiver also gets the group's tag and member list. Both are bare field
 * holders whose parameterless constructors leave every field null.
 */
namespace ESPlus.Application.DynamicGroup
{
    /// <summary>
    /// 群成员的变动通知
    /// </summary>
    public class GroupNotifyContract
    {
        private string groupID;
        private string userID;

        public GroupNotifyContract()
        {
        }

        public GroupNotifyContract(string groupID, string userID)
        {
            this.groupID = groupID;
            this.userID = userID;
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
        /// 用户ID
        /// </summary>
        public string UserID
        {
            get { return userID; }
            set { userID = value; }
        }


    }

    /// <summary>
    /// 群成员的变动通知2
    /// </summary>
    public class GroupNotifyContract2
    {
        private GroupInfo groupInfo;
        private string userID;

        public GroupNotifyContract2()
        {
        }

        public GroupNotifyContract2(GroupInfo groupInfo, string userID)
        {
            // The GroupInfo reference is kept as is, so changes made to that object after
            // construction are visible through GroupInformation.
            this.groupInfo = groupInfo;
            this.userID = userID;
        }

        /// <summary>
        /// 群信息
        /// </summary>
        public GroupInfo GroupInformation
        {
            get { return groupInfo; }
            set { groupInfo = value; }
        }

        /// <summary>
        /// 用户ID
        /// </summary>
        public string UserID
        {
            get { return userID; }
            set { userID = value; }
        }


    }
}
