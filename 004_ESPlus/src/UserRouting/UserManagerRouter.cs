/*
 * Merges two user managers behind one IPlatformUserManager. Lookups of one user try the hosted
 * manager first and fall back to the core manager. Counts, the full online list and connect or
 * disconnect events come only from the core manager. Initialize must run before any other member,
 * since both fields start null.
 */
namespace UserRouting
{
	using System.Collections.Generic;

	using SelneVex.Server.UserManagement;

	using ESBasic;

	internal  class UserManagerRouter : IPlatformUserManager
	{
        /// <summary>
		///Called when a user is disconnected.
		/// </summary>
		public event CbGeneric<string, string> UserDisconnected;

        /// <summary>
		///Called when a user is connected.
		/// </summary>
		public event CbGeneric<string, string> UserConnected;


		public UserManagerRouter()
		{
		}

        public void Initialize(IPlatformUserManager coreUserManager, IUserManager hostedUserManager)
		{
			this.coreUserManager = coreUserManager;
			this.hostedUserManager = hostedUserManager;

			// The router forwards the core manager's events, so its subscribers see the same user
			// and server IDs the core raised.
			this.coreUserManager.UserDisconnected+= new CbGeneric<string, string>(this.OnCoreUserDisconnected);

			this.coreUserManager.UserConnected += new CbGeneric<string, string>(this.OnCoreUserConnected);
		}

		private void OnCoreUserDisconnected(string userID, string ownerServerID)
		{
			if (this.UserDisconnected != null)
			{
				this.UserDisconnected(userID, ownerServerID);
			}
		}

		private void OnCoreUserConnected(string userID, string ownerServerID)
		{
			if (this.UserConnected != null)
			{
				this.UserConnected(userID, ownerServerID);
			}
		}

		/// <summary>
		/// Counts only the core manager's users, so users the hosted manager alone knows are not
		/// included.
		/// </summary>
		public int UserCount
        {
            get
            {
				return this.coreUserManager.UserCount;
			}
        }

		public bool IsUserOnLine(string userID)
		{
			bool flag = this.hostedUserManager.IsUserOnLine(userID);
			if (!flag)
			{
				// An exception from the core lookup is swallowed, leaving the result false, as if
				// the user were offline.
				try
				{
					flag = this.coreUserManager.IsUserOnLine(userID);
				}
				catch
				{
				}
			}
			return flag;
		}

		public List<string> GetOnlineUserList()
		{
			return this.coreUserManager.GetOnlineUserList();
		}

		public UserData GetUserData(string userID)
		{
			UserData userData = this.hostedUserManager.GetUserData(userID);
			// Null from the hosted manager means the user is not hosted there, so the core manager
			// is asked. A null result is returned when neither knows the user.
			if (userData == null)
			{
				userData = this.coreUserManager.GetUserData(userID);
			}
			return userData;
		}




		public List<string> SelectOnlineUserFrom(IEnumerable<string> userIDList)
		{
			List<string> ret = new List<string>();
			foreach (string userID in userIDList)
			{
                // Same two-step check as IsUserOnLine, but an exception from the core manager here
                // propagates to the caller. Input order is kept, so ["a","b"] with only "b" online
                // gives ["b"].
                bool online = this.hostedUserManager.IsUserOnLine(userID);
                if(!online)
                {
                    online = this.coreUserManager.IsUserOnLine(userID);
                }
                if (online)
                {
                    ret.Add(userID);
                }
			}
			return ret;
		}

		private IPlatformUserManager coreUserManager;

		private IUserManager hostedUserManager;
	}
}
