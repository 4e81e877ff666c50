/*
 * Holds the ID of a user who went offline and a flag saying whether that user leaves the group
 * automatically; no constructor is declared, so UserID starts null and the flag starts false.
 */
namespace ESPlus.Application.DynamicGroup
{
    /// <summary>
    /// 群友下线通知
    /// </summary>
    public class GroupmateOfflineContract
    {
        private string userID;
        private bool quitGroupWhenOffline;//群员下线后是否自动退群

        /// <summary>
        /// 用户ID
        /// </summary>
        public string UserID
        {
            get { return userID; }
            set { userID = value; }
        }
        /// <summary>
        /// 群员下线后是否自动退群
        /// </summary>
        public bool QuitGroupWhenOffline
        {
            get { return quitGroupWhenOffline; }
            set { quitGroupWhenOffline = value; }
        }

    }
}
