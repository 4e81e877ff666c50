/*
 * Carries only a group ID, which is set by the one-argument constructor or left null by the
 * parameterless one and filled in later through GroupID; nothing is checked.
 */
using ESPlus.Serialization;

namespace ESPlus.Application.DynamicGroup
{
    /// <summary>
    /// 群的信息
    /// </summary>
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

        /// <summary>
        /// 群ID
        /// </summary>
        public string GroupID
        {
            get { return groupID; }
            set { groupID = value; }
        }

        
    }
}
