/*
 * Adapts an IUserManager to IPlatformUserManager. Queries pass straight through, and the manager's
 * one-argument connect and disconnect events are raised again as two-argument events. Initialize
 * must be called before any other member; until then userManager is null and every query throws
 * NullReferenceException.
 */
namespace UserSessions
{
  using System.Collections.Generic;

  using SelneVex.Core;
  using SelneVex.Server.UserManagement;

  using ESBasic;

  internal class UserManagerProxy:IPlatformUserManager
  {
      private IUserManager userManager;

      public UserManagerProxy()
      {
      }


      public void Initialize(IUserManager manager)
      {
          this.userManager = manager;

          // Events are raised only after this subscription.
          userManager.UserDisconnected += this.OnUserDisconnected;
         
          userManager.UserConnected += this.OnUserConnected;
      }


      // UserDisconnected的内部函数
      private void OnUserDisconnected(string userID)
      {
         
          if (this.UserDisconnected != null)
          {


              // The second event argument is always null here.
              this.UserDisconnected(userID, null);
          }


      }


      // UserConnected的内部函数
      private void OnUserConnected(string userID)
      {
          
          if (this.UserConnected != null)
          {


              // As with disconnect, the second argument is always null.
              this.UserConnected(userID, null);
          }

      }



      public event CbGeneric<string, string> UserDisconnected;
      public event CbGeneric<string, string> UserConnected;

    

      public int UserCount
      {
          get {

              return this.userManager.UserCount; }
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

        public List<string> SelectOnlineUserFrom(IEnumerable<string> userIDs)
        {
            List<string> list = new List<string>();

            if(userIDs== null)
            {
                // A null input gives an empty list, not null.
                return list;

            }

            foreach (string item in userIDs)
            {
                // Duplicates are kept: for input a, b, a with only a online, the result is a, a.
                if (this.userManager.IsUserOnLine(item))
                {
                    list.Add(item);
                }
            }

            return list;
        }
    }
}
