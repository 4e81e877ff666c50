/*
 * Server-side contacts manager that treats every online user as everyone's contact and gives
 * members only to the public group. UserManager must be set first, since both lookups call it.
 */
using System.Collections.Generic;

using SelneVex;
using SelneVex.Server.UserManagement;

namespace ESPlus.Application.Contacts.Server
{
    public class DefaultContactsManager : IContactsManager
    {
        public DefaultContactsManager()
        {
        }

        IUserManager userManager = null;
        public IUserManager UserManager
        {
            set
            {
                this.userManager = value;
            }
        }

        public void OnUserOffline(string userID)
        {
        }

        public List<string> GetContacts(string userID)
        {
            return this.userManager.GetOnlineUserList();
        }

        public List<string> GetGroupMemberList(string groupID)
        {
            if (groupID == FrameworkConsts.PublicGroup)
            {
                return this.userManager.GetOnlineUserList();
            }
            else
            {
                // Any other group ID, including null, gets a new empty list rather than null.
                return new List<string>();
            }
        }
    }
}
