/*
 * Carries one group ID, set through the constructor or the property; the parameterless constructor
 * leaves it null.
 */
namespace ESPlus.Application.Contacts
{
    public class GroupContract
    {
        private string groupID;

        public GroupContract()
        {
        }

        public GroupContract(string groupID)
        {
            this.groupID = groupID;
        }

        public string GroupID
        {
            get { return groupID; }
            set { groupID = value; }
        }
    }
}
