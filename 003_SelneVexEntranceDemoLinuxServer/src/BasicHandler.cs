/*
 * Answers every pre-login query with an empty string and lets every user log in, leaving
 * failureCause empty, so no credentials are checked.
 */
using ESPlus.Application.Basic.Server;

namespace SelneVex.EntranceDemo.Linux.Server
{
    public class BasicHandler : IBasicHandler
    {
  
        public string HandleQueryBeforeLogin(AgileIPE clientAddr, int queryType, string query)
        {
            return "";
        }

        public bool VerifyUser(ClientType clientType, string systemToken, string userID, string password, out string failureCause)
        {
            failureCause = "";

            return true;
        }

   
    }
}
