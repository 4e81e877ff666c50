using System.Collections.Generic;

namespace SelneVex.Server.UserManagement
{
    /// <summary>
    /// What the cluster knows of a user beyond this server: the groups it is attached to there.
    /// The dynamic-group controller adds them to the groups a user asks for.
    /// </summary>
    public interface IUserSessionEvents
    {
        List<string> GetUserGroups(string userID);
    }
}
