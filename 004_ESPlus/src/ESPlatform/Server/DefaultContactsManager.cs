/*
 * Treats every online user as a contact of every user and as a member of the one group "all",
 * reading the online list from a platform user manager injected through a write-only property.
 */
namespace ESPlatform.Server;

using SelneVex.Server.UserManagement;

using ESPlus.Application.Contacts.Server;

using System.Collections.Generic;

public class DefaultContactsManager : IContactsManager {
    IPlatformUserManager platformUserManager;
    public IPlatformUserManager PlatformUserManager {
        set {
            platformUserManager = value;
        }
    }

    public List<string> GetContacts(string userID) {
        return platformUserManager.GetOnlineUserList();
    }

    public List<string> GetGroupMemberList(string groupID) {
        // The match is exact and case-sensitive; any other group ID gets a new empty list.
        if (groupID == $"all") {
            return platformUserManager.GetOnlineUserList();
        } else return new List<string>();
    }

    /// <summary>
    /// Left empty because no per-user state is kept.
    /// </summary>
    public void OnUserOffline(string userID) {
    }
}
