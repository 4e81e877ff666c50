/*
 * Holds a user ID, a SelneVex.ClientType value and an AllClientType flag; nothing here ties the
 * flag to the client type value.
 */
namespace ESPlus.Application.Contacts
{
    public class UserContract
    {
        private string userID;

        public string UserID
        {
            get { return userID; }
            set { userID = value; }
        }
        private SelneVex.ClientType clientType;

        public SelneVex.ClientType ClientType
        {
            get { return clientType; }
            set { clientType = value; }
        }
        private bool allClientType;

        public bool AllClientType
        {
            get { return allClientType; }
            set { allClientType = value; }
        }
    }
}
