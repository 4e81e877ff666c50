/*
 * Tracks which users are online by folding per-device login sessions from a LoginSessionManager
 * into one UserData entry per user ID. The constructor subscribes to the backend's connect and
 * disconnect events. OnDeviceConnected creates a UserData for a user's first device and adds any
 * later device to it. OnDeviceDisconnected removes the device and drops the user once no devices
 * remain. User-level events fire only on those first and last transitions, while the device sink
 * and device-level events fire for every device of a known user.
 */
using ESBasic;
using ESBasic.ObjectManagement.Managers;
using LoginSessions;
using SelneVex;
using SelneVex.Server;
using SelneVex.Server.UserManagement;
using System.Collections.Generic;
using System.Net;

namespace UserSessions
{
    class UserManager : IUserManager
    {
        private LoginSessionManager sessionBackend;
        /// <summary>
        /// Keyed by user ID, holding one entry for each user with at least one connected device;
        /// entries are added and removed only by the two backend event handlers.
        /// </summary>
        private ObjectManager<string, UserData> userDataManager;
        /// <summary>
        /// Optional and null until SetDeviceEventSink is called; each notification checks for null
        /// first.
        /// </summary>
        private DeviceEventSink deviceEventSink;
        public event CbGeneric<LoginDeviceData, DisconnectedType> ClientDeviceDisconnected;
        public event CbGeneric<LoginDeviceData> ClientDeviceConnected;
        public event CbGeneric<string> UserDisconnected;
        public event CbGeneric<string> UserConnected;
        public event CbGeneric<int> UserCountChanged;
        public event CbGeneric<string, byte[]> UserTagChanged;
        public event CbGeneric<LoginDeviceData> ClientDeviceBeingPushedOut;
        public event CbGeneric<string, P2PAddress> P2PAddressChanged;
        public event CbGeneric<UserData> SomeOneConnected;
        public event CbGeneric<UserData, DisconnectedType> SomeOneDisconnected;

        public UserManager(LoginSessionManager sessionBackend)
        {
            this.sessionBackend = sessionBackend;
            this.userDataManager = new ObjectManager<string, UserData>();
            this.sessionBackend.SomeOneConnected += new CbGeneric<LoginDeviceData>(this.OnDeviceConnected);
            this.sessionBackend.SomeOneDisconnected += new CbGeneric<LoginDeviceData, DisconnectedType>(this.OnDeviceDisconnected);
        }

        /// <summary>
        /// Read by the logon path when a login ID that is already online logs on again.
        /// </summary>
        public RelogonMode RelogonMode { get; set; }

        public int UserCount
        {
            get
            {
                // Counts users rather than devices, so one user logged in from two client types
                // counts once.
                return userDataManager.Count;
            }
        }

        public bool DontCheckHeartbeat4Websocket 
        {
            get
            {
                return sessionBackend.DontCheckHeartbeat4Websocket;
            }
            set
            {
                sessionBackend.DontCheckHeartbeat4Websocket = value;
            }
        }

        public ILoginDeviceDisplayer LoginDeviceDisplayer
        {
            get 
            {
                return sessionBackend.GetLoginDeviceDisplayer();
            }
            set
            {
                sessionBackend.SetLoginDeviceDisplayer(value);
            }
        }

        /// <summary>
        /// The cause argument is not used. The entry in userDataManager is removed later by
        /// OnDeviceDisconnected, if the backend raises its disconnect event.
        /// </summary>
        public void DisconnectUser(string userID, string cause)
        {
            sessionBackend.DisconnectDevice(userID);
        }

        public void DisconnectStaleUser(string userID)
        {
            LoginDeviceData device = sessionBackend.GetDevice(userID);
            // Asks the backend to disconnect only when it reports a device for this ID; otherwise
            // the call does nothing.
            if (device != null)
            {
                sessionBackend.DisconnectDevice(userID);
            }
        }

        public bool IsUserOnLine(string userID)
        {
            // A user is online while an entry exists here, which means at least one device is
            // still connected.
            return userDataManager.Contains(userID);
        }

        public UserData GetUserData(string userID)
        {
            return userDataManager.Get(userID);
        }

        public IPEndPoint GetUserAddressByLoginID(string loginID)
        {
            ClientType? clientType;
            // The login ID is split into the user ID and a client type. Because the device lookup
            // below reads clientType.Value, a login ID that yields no client type throws
            // InvalidOperationException.
            string userID = MSideHelper.ParseLoginID(loginID, out clientType);
            UserData userData = userDataManager.Get(userID);
            if (userData == null)
            {
                return null;
            }

            LoginDeviceData device = userData.GetDevice(clientType.Value);
            if (device == null)
            {
                return null;
            }

            return device.Address;
        }

        public LoginDeviceData GetLoginDeviceDataByLoginID(string loginID)
        {
            ClientType? clientType;
            string userID = MSideHelper.ParseLoginID(loginID, out clientType);
            UserData userData = userDataManager.Get(userID);
            if (userData == null)
            {
                return null;
            }

            return userData.GetDevice(clientType.Value);
        }

        public List<UserData> GetAllUserData()
        {
            return userDataManager.GetAll();
        }

        public List<string> GetOnlineUserList()
        {
            return userDataManager.GetKeyList();
        }

        public List<LoginDeviceData> GetAllLoginDevice()
        {
            return sessionBackend.GetAllDevices();
        }

        public void SetP2PAddress(string userID, P2PAddress address)
        {
            // The backend is updated before the event is raised, so handlers that read the address
            // back see the new value.
            sessionBackend.SetP2PAddress(userID, address);
            RaiseP2PAddressChanged(userID, address);
        }

        private void RaiseP2PAddressChanged(string userID, P2PAddress address)
        {
            if (P2PAddressChanged != null)
            {
                P2PAddressChanged(userID, address);
            }
        }

        private void RaiseClientDeviceBeingPushedOut(LoginDeviceData device)
        {
            if (ClientDeviceBeingPushedOut != null)
            {
                ClientDeviceBeingPushedOut(device);
            }
        }

        public void SetDeviceEventSink(DeviceEventSink sink)
        {
            // Passing null turns off sink notifications again; a new call replaces any earlier
            // sink.
            deviceEventSink = sink;
        }

        /// <summary>
        /// Steps run in this order: remove the device from the user, raise user-level events if
        /// that was the last device, then notify the sink, then raise ClientDeviceDisconnected. For
        /// a user ID with no UserData, it returns before any notification.
        /// </summary>
        private void OnDeviceDisconnected(LoginDeviceData device, DisconnectedType disconnectedType)
        {
            string userID = MSideHelper.GetUserID(device.LoginID);
            UserData userData = userDataManager.Get(userID);
            if (userData == null)
            {
                return;
            }

            userData.RemoveDevice(device.ClientType);
            // For example, a user on two client types disconnects one: DeviceCount becomes 1, so
            // only the sink and ClientDeviceDisconnected fire. When the second disconnects, the
            // count is 0, so the user is removed and all three user-level events fire.
            if (userData.DeviceCount == 0)
            {
                // Removal comes before the events, so inside handlers IsUserOnLine already returns
                // false and UserCount gives the reduced total.
                userDataManager.Remove(userID);
                if (UserDisconnected != null)
                {
                    UserDisconnected(userID);
                }

                if (SomeOneDisconnected != null)
                {
                    SomeOneDisconnected(userData, disconnectedType);
                }

                if (UserCountChanged != null)
                {
                    UserCountChanged(userDataManager.Count);
                }
            }

            if (deviceEventSink != null)
            {
                deviceEventSink.DeviceDisconnected(device);
            }

            if (ClientDeviceDisconnected != null)
            {
                ClientDeviceDisconnected(device, disconnectedType);
            }
        }

        private void OnDeviceConnected(LoginDeviceData device)
        {
            string userID = MSideHelper.GetUserID(device.LoginID);
            UserData userData = userDataManager.Get(userID);
            // The first device of a user creates its UserData; a user reconnecting later starts
            // from a fresh instance.
            if (userData == null)
            {
                userData = new UserData(device);
                // Wires tag changes on this UserData back to OnUserTagChanged, which raises
                // UserTagChanged.
                userData.SetTagChangedCallback(new CbGeneric<UserData>(OnUserTagChanged));
                // Added before the events are raised, so handlers can look up the new user and see
                // the increased count.
                userDataManager.Add(userID, userData);
                if (UserConnected != null)
                {
                    UserConnected(userID);
                }

                if (SomeOneConnected != null)
                {
                    SomeOneConnected(userData);
                }

                if (UserCountChanged != null)
                {
                    UserCountChanged(userDataManager.Count);
                }
            }
            else
            {
                // A user who is already online keeps their existing UserData, and no user-level
                // events fire for this device.
                userData.AddOrUpdateDevice(device);
            }

            if (deviceEventSink != null)
            {
                deviceEventSink.DeviceConnected(device);
            }

            if (ClientDeviceConnected != null)
            {
                ClientDeviceConnected(device);
            }
        }

        private void OnUserTagChanged(UserData userData)
        {
            if (UserTagChanged != null)
            {
                // Passes the user ID and the tag as read from UserData at the time of the
                // callback.
                UserTagChanged(userData.UserID, userData.Tag);
            }
        }
    }
}
