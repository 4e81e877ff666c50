/*
 * Declares the platform server's surface, which exposes both cluster services and a three-argument
 * transfer event, and the contract that maps a server token, asked for by a source server, to a
 * server ID.
 */
using SelneVex;
using System.Collections.Generic;

namespace ESPlatform.Platform
{
    public interface IPlatformServer
    {
        Core.IClusterControlService ClusterControlService { get; }
        Core.IPlatformCustomizeService PlatformCustomizeService { get; }
        event ESBasic.CbGeneric<string, string, int> MessageTransfered;
        void Close();
    }
    public interface IServerTokenAssigner
    {
        string GetServerIDByToken(string sourceServerID, string serverToken);     
        void RemoveToken(string serverToken);
        Dictionary<string, string> GetAllServerTokens();
    }

    public enum ServerAssignedPolicy { Poll, MinUserCount}         
}
