/*
 * Contract for checking connections: one call weighs a login with its token, address, hardware,
 * registration and version data, others rule on new instances, unregister them and report actions,
 * and GetTime supplies a DateTime.
 */
using System;
using ESBasic;
using SelneVex;
using SelneVex.Core;
using SelneVex.Engine.Tcp.Server;

namespace SelneVex.Engine.Tcp.Server
{    
    public interface IConnectionVerifier
    {
        bool CheckAuthorizedUser(int checkTime, string userID, string password, string svrPrvdToken, string remoteIP, string svrHardInfo, string clntHardInfo, string regID, string version);
        bool AllowStartNewInstance(string userID, string svrPrvdToken);
        
        void UnregisterInstance(string userID, string svrPrvdToken, int customizedRegisterCode);

        void ClientCallAuth(string userID, string svrPrvdToken, int actionType, string remoteIP, int customizedLogoutCode);
        DateTime GetTime();
    }
}
