using System.Collections.Generic;

namespace ESPlatform.Server
{
    /// <summary>
    /// The login IDs under which a user's devices are logged on to this server.
    /// </summary>
    internal interface IUserQuery
    {
        List<string> QueryLoginIDs(string userID);
    }
}
