using System.Collections.Generic;
using System.Net;
using ESBasic;

namespace SelneVex.Server.UserManagement
{
    /// <summary>
    /// The online users of one server. A user is online while at least one of its devices is
    /// logged on; the user events are raised for the first and the last device, the device events
    /// for every device.
    /// </summary>
    public interface IUserManager
    {
        event CbGeneric<UserData> SomeOneConnected;
        event CbGeneric<UserData, DisconnectedType> SomeOneDisconnected;
        event CbGeneric<string> UserConnected;
        event CbGeneric<string> UserDisconnected;
        event CbGeneric<LoginDeviceData> ClientDeviceConnected;
        event CbGeneric<LoginDeviceData, DisconnectedType> ClientDeviceDisconnected;
        event CbGeneric<string, byte[]> UserTagChanged;
        event CbGeneric<string, P2PAddress> P2PAddressChanged;

        /// <summary>
        /// How a second logon of the same login ID is settled.
        /// </summary>
        RelogonMode RelogonMode { get; set; }

        int UserCount { get; }

        bool IsUserOnLine(string userID);

        UserData GetUserData(string userID);

        List<string> GetOnlineUserList();

        List<LoginDeviceData> GetAllLoginDevice();

        IPEndPoint GetUserAddressByLoginID(string loginID);

        void SetP2PAddress(string userID, P2PAddress address);

        /// <summary>
        /// Drops the device logged on under the login ID and closes its connection.
        /// </summary>
        void DisconnectUser(string userID, string cause);
    }
}
