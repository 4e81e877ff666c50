/*
 * Authorization checks for a TCP server: verifying a user against app token, protocol and machine
 * details, admitting or unregistering a client instance, reporting client calls, and supplying a
 * DateTime.
 */
namespace SelneVex.Engine.Tcp.Server
{
    using System;

    public interface IConnectionVerifier
    {
        bool CheckAuthorizedUser(int apiLevel, string appToken, string udpProtocol, string matchedProtocol, string srvCfgCode, string userIDForAuthorized, string userCodeForAuthorized, string computerInfo, string applicationLabel);

        bool AllowStartNewInstance(string userIDForAuthorized, string clientToken);

        void UnregisterInstance(string userIDForAuthorized, string clientToken, int codeBase);

        void ClientCallAuth(string userIDForAuthorized, string userCodeForAuthorized, int authType, string needUpload, int levelData);

        DateTime GetTime();

    }
}
