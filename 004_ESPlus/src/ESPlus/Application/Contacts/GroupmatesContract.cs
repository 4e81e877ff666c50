/*
 * Fills both inherited groupmate lists at once, keeping the caller's list references rather than
 * copying them.
 */
using System.Collections.Generic;

namespace ESPlus.Application.Contacts
{
    public class GroupmatesContract:Groupmates
    {

        public GroupmatesContract() { }

        //在线和离线都返回
        public GroupmatesContract(List<string> online, List<string> offline)
        {
            this.OnlineGroupmates = online;
            this.OfflineGroupmates = offline;
        }
    }
}
