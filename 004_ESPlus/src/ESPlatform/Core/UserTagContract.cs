/*
 * Attaches a raw byte tag to a user ID; the setter stores the array reference, so later changes
 * made through that array show through here.
 */
namespace ESPlatform.Core
{
    public class UserTagContract
    {
        private string userID;
        /// <summary>
        /// UserID.
        /// </summary>
        public string UserID
        {
            get { return userID; }
            set { userID = value; }
        }

        /// <summary>
        /// User Tag.
        /// </summary>
        private byte[] tag;
        public byte[] Tag
        {
            get { return tag; }
            set { tag = value; }
        }
    }
}
