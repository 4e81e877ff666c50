/*
 * Plain data holders for contact exchanges: Groupmates carries two lists of member IDs split by
 * online status, GroupmatesContract adds constructors to fill both lists, and GroupContract and
 * UserContract each wrap a single ID string.
 */
using System.Collections.Generic;


namespace ESPlus.Application.Contacts
{
    public class Groupmates
    {
        /// <summary>
        /// Stays null until assigned, because neither class creates the lists, so readers must
        /// allow for null.
        /// </summary>
        private List<string> offlineGroupmates;
        public List<string> OfflineGroupmates
        {
            get { return offlineGroupmates; }
            set { offlineGroupmates = value; }
        }

        private List<string> onlineGroupmates;
        public List<string> OnlineGroupmates
        {
            get { return onlineGroupmates; }
            set { onlineGroupmates = value; }
        }
    }

    public class GroupmatesContract : Groupmates
    {
        public GroupmatesContract()
        { }

        /// <summary>
        /// Stores the passed lists by reference, so later changes to them show through the
        /// contract; null arguments stay null.
        /// </summary>
        public GroupmatesContract(List<string> online, List<string> offline)
        {
            this.OnlineGroupmates = online;
            this.OfflineGroupmates = offline;
        }
    }

    public class GroupContract
    {
        private string  groupID;
        public string GroupID
        {
            get { return groupID; }
            set { groupID = value; }
        }
    }

    public class UserContract
    {
        private string  userID;
        public string UserID
        {
            get { return userID; }
            set { userID = value; }
        }
    }
}
