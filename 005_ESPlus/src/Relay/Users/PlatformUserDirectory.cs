namespace Relay.Users
{
    using ESBasic;
    using SelneVex.Server;
    using SelneVex.Server.UserManagement;
    using System.Collections.Generic;

    internal class PlatformUserDirectory : IPlatformUserManager
    {
        private IUserManager userManager;

        public event CbGeneric<string, string> UserDisconnected;
        public event CbGeneric<string, string> UserConnected;

        public void SetUserManager(IUserManager manager)
        {
            this.userManager = manager;
            this.userManager.SomeOneConnected += new CbGeneric<UserData>(this.OnSomeOneConnected);
            this.userManager.SomeOneDisconnected += new CbGeneric<UserData, DisconnectedType>(this.OnSomeOneDisconnected);
        }

        private void OnSomeOneDisconnected(UserData userData, DisconnectedType disconnectedType)
        {
            if (this.UserDisconnected != null)
            {
                this.UserDisconnected(userData.UserID, (string) null);
            }
        }

        private void OnSomeOneConnected(UserData userData)
        {
            if (this.UserConnected != null)
            {
                this.UserConnected(userData.UserID, (string) null);
            }
        }

        public int UserCount
        {
            get
            {
                return this.userManager.UserCount;
            }
        }

        public bool IsUserOnLine(string userID)
        {
            return this.userManager.IsUserOnLine(userID);
        }

        public UserData GetUserData(string userID)
        {
            return this.userManager.GetUserData(userID);
        }

        public List<string> GetOnlineUserList()
        {
            return this.userManager.GetOnlineUserList();
        }

        public void SetP2PAddress(string userID, P2PAddress address)
        {
            this.userManager.SetP2PAddress(userID, address);
        }

        public List<string> SelectOnlineUserFrom(IEnumerable<string> userIDs)
        {
            List<string> list = new List<string>();
            if (userIDs == null)
            {
                return list;
            }
            foreach (string item in userIDs)
            {
                if (this.userManager.IsUserOnLine(item))
                {
                    list.Add(item);
                }
            }
            return list;
        }
    }
}
