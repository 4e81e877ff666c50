/*
 * Wraps a single user ID, set by the one-argument constructor or later through UserID; the
 * parameterless constructor leaves it null.
 */
namespace ESPlus.Application.DynamicGroup
{
    /// <summary>
    /// 用户的信息
    /// </summary>
    public class UserContract
    {
        private string userID;
        public UserContract()
        {


        }

        public UserContract(string userID)
        {
            this.userID = userID;
        }

        /// <summary>
        /// 用户ID
        /// </summary>
        public string UserID
        {
            get { return userID; }
            set { userID = value; }
        }
	
    }
}
