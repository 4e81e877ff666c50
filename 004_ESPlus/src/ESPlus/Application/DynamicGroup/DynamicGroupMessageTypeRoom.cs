using System.Collections.Generic;
using ESPlus.Core;

namespace ESPlus.Application.DynamicGroup
{
    /// <summary>
    /// Message types of dynamic groups: joining, quitting, pulling in, removing and inviting, the group
    /// queries, the tag, broadcasts and the notices sent to the members.
    /// Each property holds its offset (1, 2, ... in declaration order) until Initialize adds
    /// StartKey 110, so the room covers 110 to 131. Client and server build the rooms from this class,
    /// so both ends agree on the numbers.
    /// </summary>
    public class DynamicGroupMessageTypeRoom : BaseMessageTypeRoom
    {
        public DynamicGroupMessageTypeRoom()
        {
            this.StartKey = 110;
        }

        public int JoinGroup { get; set; } = 1;
        public int QuitGroup { get; set; } = 2;
        public int PullIntoGroup { get; set; } = 3;
        public int RemoveFromGroup { get; set; } = 4;
        public int InviteJoinGroup { get; set; } = 5;
        public int GetGroupInfomation { get; set; } = 6;
        public int GetMyGroups { get; set; } = 7;
        public int GetOnlineGroupmates { get; set; } = 8;
        public int SetGroupTag { get; set; } = 9;
        public int Broadcast { get; set; } = 10;
        public int SelfJoinGroupNotify { get; set; } = 11;
        public int SomeoneJoinGroupNotify { get; set; } = 12;
        public int SomeoneQuitGroupNotify { get; set; } = 13;
        public int SomeonePullIntoGroupNotify { get; set; } = 14;
        public int PullIntoGroupNotify { get; set; } = 15;
        public int SomeoneRemoveFromGroupNotify { get; set; } = 16;
        public int RemoveFromGroupNotify { get; set; } = 17;
        public int InvitedJoinGroupNotify { get; set; } = 18;
        public int GroupTagChangedNotify { get; set; } = 19;
        public int GroupmateOnlineNotify { get; set; } = 20;
        public int GroupmateOfflineNotify { get; set; } = 21;

        /// <summary>
        /// The answers to the client's own requests: the client's receive queue pushes them into its
        /// response queue, where the waiting call picks them up.
        /// </summary>
        public override IList<int> PushKeyList
        {
            get { return new List<int> { this.GetGroupInfomation, this.GetMyGroups, this.GetOnlineGroupmates }; }
        }
    }
}
