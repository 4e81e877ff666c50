/*
 * Wraps an inner user manager supplied through AttachUserManager and exposes its queries and
 * connection events under a second interface. The inner manager's one-argument connect and
 * disconnect events are re-raised as two-argument events. The count, online check, user data and
 * online list are passed straight through to the inner manager. SelectOnlineUserFrom filters a
 * caller's ID list down to the users the inner manager reports online.
 */
using System.Collections.Generic;

namespace UserManagement.Platform
{
	internal class PlatformUserManager : SelneVex.Server.UserManagement.IPlatformUserManager
	{
		/// <summary>
		/// Assigned only in AttachUserManager; until then it is null, so the pass-through queries
		/// fail if called before attaching.
		/// </summary>
		private SelneVex.Server.UserManagement.IUserManager userManager;

		public event ESBasic.CbGeneric<string, string> UserDisconnected;

		public event ESBasic.CbGeneric<string, string> UserConnected;

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public void AttachUserManager(SelneVex.Server.UserManagement.IUserManager manager)
		{
			userManager = manager;
			userManager.UserConnected += new ESBasic.CbGeneric<string>(OnUserConnected);
			userManager.UserDisconnected += new ESBasic.CbGeneric<string>(OnUserDisconnected);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private void OnUserDisconnected(string userID)
		{
			// Reading the event into a local before the null check keeps a handler removed between
			// the check and the call from causing a null invocation.
			ESBasic.CbGeneric<string, string> cbGeneric = UserDisconnected;
			if (cbGeneric != null)
			{
				// The second argument is always passed as null, so listeners receive only the user
				// ID.
				cbGeneric.Invoke(userID, null);
			}
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private void OnUserConnected(string userID)
		{
			ESBasic.CbGeneric<string, string> cbGeneric = UserConnected;
			if (cbGeneric != null)
			{
				cbGeneric.Invoke(userID, null);
			}
		}

		public int UserCount
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			get
			{
				return userManager.UserCount;
			}
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public bool IsUserOnLine(string userID)
		{
			return userManager.IsUserOnLine(userID);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public SelneVex.Server.UserManagement.UserData GetUserData(string userID)
		{
			return userManager.GetUserData(userID);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public List<string> GetOnlineUserList()
		{
			return userManager.GetOnlineUserList();
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public List<string> SelectOnlineUserFrom(IEnumerable<string> userIDs)
		{
			List<string> list = new List<string>();
			// A null input gives an empty list instead of an exception.
			if (userIDs == null)
			{
				return list;
			}
			// Input order and duplicates are kept: for ["a","b","a"] with only "a" online, the
			// result is ["a","a"].
			foreach (string item in userIDs)
			{
				if (userManager.IsUserOnLine(item))
				{
					list.Add(item);
				}
			}
			return list;
		}
	}
}
