/*
 * Wraps a list of user strings; the parameterless constructor keeps an empty list, while the other
 * stores the caller's list, even null.
 */
using System.Collections.Generic;

namespace ESPlus.Application.Contacts
{
    public class ResContactsContract
    {
        private List<string> users = new List<string>();

        public List<string> UserList
        {
            get { return users; }
            set { users = value; }
        }

        public ResContactsContract()
        {
        }

        public ResContactsContract(List<string> users)
        {
            this.users = users;
        }
    }
}
