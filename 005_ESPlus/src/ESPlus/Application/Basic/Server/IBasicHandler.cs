/*
 * Server callbacks: VerifyUser returns failure text through its out parameter, and
 * HandleQueryBeforeLogin answers a typed query from a client address.
 */
namespace ESPlus.Application.Basic.Server
{
    using ESBasic.Network.Authorize;
    using SelneVex;

    public interface IBasicHandler
    {
        bool VerifyUser(string systemToken, string userID, string password, out string failureCause);

        string HandleQueryBeforeLogin(AgileIPE clientAddr,  int queryType, string query);

    }
}
