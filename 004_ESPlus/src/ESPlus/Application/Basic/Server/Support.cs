/*
 * VerifyUser answers whether a login is accepted and gives a reason through failureCause; the
 * controller kicks a user out.
 */
using SelneVex;

namespace ESPlus.Application.Basic.Server
{
    public interface IBasicHandler
    {
        bool VerifyUser(ClientType clientType, string systemToken, string userID, string password, out string failureCause);
        string HandleQueryBeforeLogin(AgileIPE clientAddr, int queryType, string query);
    }

    public interface IBasicController
    {
        void KickOut(string targetUserID);
    }
}
