using System.Net;
using ESPlus.Serialization;

namespace SelneVex.Server.UserManagement
{
    /// <summary>
    /// One logged-on device of a user: its login ID (the user ID with the client type's prefix),
    /// the connection's address and the application server it is logged on to. The address is
    /// local to this server and is not serialized.
    /// </summary>
    public class LoginDeviceData
    {
        public string UserID { get; set; }

        public string LoginID { get; set; }

        public ClientType ClientType { get; set; }

        [NotSerializedCompactly]
        public IPEndPoint Address { get; set; }

        public string AppServerID { get; set; }

        public P2PAddress P2PAddress { get; set; }
    }
}
