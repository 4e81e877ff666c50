/*
 * Names a group, a list of member IDs to add to it or remove from it, and the ID of whoever made
 * the change. With the parameterless constructor the operator ID starts as an empty string rather
 * than null. The three-argument constructor takes every value as given, including null, and keeps
 * the member list by reference rather than copying it.
 */
using System.Collections.Generic;

namespace ESPlus.Application.DynamicGroup
{
    /// <summary>
    /// 招募或开除群员的合约
    /// </summary>
    public class RecruitOrFireContract
    {
        private string groupID;
        private List<string> members;
        private string operatorID="";
        /// <summary>
        /// 群ID
        /// </summary>
        public string GroupID
        {
            get { return groupID; }
            set { groupID = value; }
        }
        /// <summary>
        /// 被招募或开除的群员
        /// </summary>
        public List<string> Members
        {
            get { return members; }
            set { members = value; }
        }

        /// <summary>
        /// 操作员
        /// </summary>
        public string OperatorID
        {
            get { return operatorID; }
            set { operatorID = value; }
        }

        

        
        public RecruitOrFireContract()
        {
        }

        public RecruitOrFireContract(string _groupID,List<string> _members,string _operatorID)
        {
            this.groupID = _groupID;
            this.members = _members;
            this.operatorID = _operatorID;
    
        }
    }
}
