/*
 * Pairs a login ID with a P2P address; UserInfo is only an alias, declared on this using line, for
 * SelneVex's P2PAddress type.
 */
using UserInfo = SelneVex.Server.UserManagement.P2PAddress;

namespace ESPlatform.Core
{
    public class UserAddressContract
    {
        private string loginID;
        /// <summary>
        /// UserID.
        /// </summary>
        public string LoginID
        {
            get { return loginID; }
            set { loginID = value; }
        }

        private UserInfo address;
        public UserInfo Address
        {
            get { return address; }
            set { address = value; }
        }
    }
}
