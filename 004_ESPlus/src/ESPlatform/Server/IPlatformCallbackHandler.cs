/*
 * Receives what other cluster servers send, each call naming the source server; only queries
 * return a reply payload.
 */
using ESPlus.Rapid;
using ESBasic;

namespace ESPlatform.Server
{
    public interface IPlatformCallbackHandler
    {
        void HandleBroadcast(string sourceServerID, int informationType, byte[] info);
        void HandleInformation(string sourceServerID, int informationType, byte[] info);
        byte[] HandleQuery(string sourceServerID, int informationType, byte[] info);
    }
}
