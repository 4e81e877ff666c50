/*
 * Declares the cluster contracts: one interface tracks application servers by string ID, raising
 * events as they register or unregister and letting a caller freeze, defreeze or remove one; the
 * other carries int-typed byte payloads between servers and reports on online users.
 */
using System;
using System.Collections.Generic;

namespace ESPlatform.Core
{
    public interface IClusterControlService
    {
        event ESBasic.CbGeneric<ApplicationServerInfo> ServerRegistered;
        event ESBasic.CbGeneric<string> ServerUnregistered;

        SelneVex.ServerConfiguration GetServerToLogon();
        DateTime GetLastAssignTime();
        bool IsServerOnline(string serverID);

        void FreezeServer(string serverID);
        void DefreezeServer(string serverID);
        void RemoveServer(string serverID);
        ApplicationServerInfo GetServer(string serverID);
        List<ApplicationServerInfo> GetAllServers();
    }

    public interface IPlatformCustomizeService
    {
        void BroadcastInCluster(int informationType, byte[] info);
        bool SendToServer(string asID, int informationType, byte[] info);
        /// <summary>
        /// Unlike SendToServer, which only returns a bool, this hands back the target server's
        /// reply bytes.
        /// </summary>
        byte[] QueryServer(string asID, int informationType, byte[] info);

        bool IsUserOnLine(string userID);
        SelneVex.Server.UserManagement.UserData GetUserData(string userID);
        int GetOnlineUserCount();
        void KickOut(string userID);
        Dictionary<string, string> GetAllServerTokens();
    }



    public enum ApplicationServerState { Normal, Frozen, TelnetFailure }  
}
