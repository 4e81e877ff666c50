namespace ESPlus.Application.Contacts
{
    public class GroupContract
    {
        /// <summary>
        /// Null until set; nothing here checks that a group ID was given.
        /// </summary>
        private string groupID;

        public string GroupID
        {
            get { return groupID; }
            set { groupID = value; }
        }
    }
}
