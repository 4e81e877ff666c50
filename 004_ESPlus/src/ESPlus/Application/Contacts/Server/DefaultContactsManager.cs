/*
 * Supplies a contacts manager that treats every online user, as listed by the injected user
 * manager, as each user's contacts. Only the group "GroupID_1" has members, and those members are
 * also all online users.
 */
namespace ESPlus.Application.Contacts.Server
{
    using System.Collections.Generic;
    using SelneVex.Server.UserManagement;

    /// <summary>
    /// 默认的管理器
    /// </summary>
    public class DefaultContactsManager : IContactsManager
    {
        private IUserManager userManager;

        public DefaultContactsManager()
        { }

        /// <summary>
        /// Write-only; it must be set before GetContacts or GetGroupMemberList is called.
        /// </summary>
        public IUserManager UserManager
        {
            set { this.userManager = value; }
        }

        public List<string> GetContacts(string userID)
        {
            return this.userManager.GetOnlineUserList();
        }

        public List<string> GetGroupMemberList(string groupID)
        {
            // An exact, case-sensitive string match; any other group ID, including null, gets a
            // new empty list.
            if (groupID == "GroupID_1")
            {
                return this.userManager.GetOnlineUserList();
            }
            else
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Deliberately does nothing, because no per-user state is kept.
        /// </summary>
        public void OnUserOffline(string userID)
        { }
    }
}
