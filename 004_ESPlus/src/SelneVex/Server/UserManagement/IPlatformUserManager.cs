/*
 * Read view of online users: count, check, list, per-user data, narrowing a given set to those
 * online, and two-string events on connect and disconnect.
 */
using ESBasic;
using SelneVex.Engine.Tcp.Server;
using SelneVex;
using System.Collections.Generic;

namespace SelneVex.Server.UserManagement
{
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
