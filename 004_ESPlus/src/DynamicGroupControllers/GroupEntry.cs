using ESBasic.Collections;
using ESPlus.Application.DynamicGroup;

namespace DynamicGroupControllers
{
    /// <summary>
    /// One dynamic group as the server holds it: its ID, its members and its tag.
    /// </summary>
    internal class GroupEntry
    {
        private string groupID;
        private SortedArray<string> members = new SortedArray<string>();

        public GroupEntry(string groupID)
        {
            this.groupID = groupID;
        }

        public string GroupID
        {
            get { return this.groupID; }
        }

        public SortedArray<string> Members
        {
            get { return this.members; }
        }

        public string Tag { get; set; }

        /// <summary>
        /// The contract sent to clients, with a copy of the member list.
        /// </summary>
        public GroupInfo ToGroupInfo()
        {
            return new GroupInfo(this.groupID, this.Tag, this.members.GetAll());
        }
    }
}
