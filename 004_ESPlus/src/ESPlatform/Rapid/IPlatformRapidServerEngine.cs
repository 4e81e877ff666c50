/*
 * Extends the rapid server engine with a link to the platform: events for losing and rebuilding
 * that link, a write-only callback handler, server-token control, and sends to one other server or
 * to the whole cluster.
 */
using System.Collections.Generic;
using ESPlus.Rapid;
using ESBasic;
using SelneVex;
using SelneVex.Core;
using SelneVex.Engine.Tcp.Server;
using SelneVex.Engine.Tcp.Passive;
using SelneVex.Server;
using SelneVex.Server.UserManagement;


namespace ESPlatform.Rapid
{
    public interface IPlatformRapidServerEngine : IRapidServerEngine
    {
        event CbGeneric PlatformConnectionInterrupted;
        event CbGeneric PlatformConnectionRebuild;

        Server.IPlatformCallbackHandler PlatformCallbackHandler { set; }
        bool PlatformConnected { get; }

        bool ServerTokenEnabled { get; set; }
        void RemoveServerToken(string serverToken);
        List<string> GetServerTokensOfCurrentServer();

        void SendToOtherServer(string asID, int informationType, byte[] info);
        void BroadcastInCluster(int informationType, byte[] info);
        string GetHostServer(string loginID);
    }
}
