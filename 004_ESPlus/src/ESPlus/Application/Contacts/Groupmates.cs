/*
 * Holds member ID lists split into online and offline; neither list is created here, so both stay
 * null until assigned.
 */
using System.Collections.Generic;

namespace ESPlus.Application.Contacts
{
    public class Groupmates
    {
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
}
