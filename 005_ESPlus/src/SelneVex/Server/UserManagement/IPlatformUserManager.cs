/*
 * Server view of online users: a count, online checks and lists, per-user data, filtering a set
 * down to online users, and connect/disconnect events that carry two strings.
 */
namespace SelneVex.Server.UserManagement
{
    using System.Collections.Generic;
    using ESBasic;

    public interface IPlatformUserManager
    {
        int UserCount { get; }

        bool IsUserOnLine(string userID);

        List<string> GetOnlineUserList();

        UserData GetUserData(string userID);

        List<string> SelectOnlineUserFrom(IEnumerable<string> users);

        event CbGeneric<string, string> UserDisconnected;

        event CbGeneric<string, string> UserConnected;
    }
}
