using System.Collections.Generic;
using ESBasic;

namespace ESPlus.Application.DynamicGroup.Passive
{
    /// <summary>
    /// The client's dynamic-group calls and events, reached through
    /// IRapidPassiveEngine.DynamicGroupOutter.
    /// </summary>
    public interface IDynamicGroupOutter
    {
        event CbGeneric<string, string, int, byte[], string> BroadcastReceived;
        event CbGeneric<string> GroupmateOffline;
        event CbGeneric<string> GroupmateOnline;
        event CbGeneric<string, string> SomeoneJoinGroup;
        event CbGeneric<string, string> SomeoneQuitGroup;
        event CbGeneric<string, List<string>, string> SomeoneBePulledIntoGroup;
        event CbGeneric<string, List<string>, string> SomeoneBeRemovedFromGroup;
        event CbGeneric<GroupInfo, string> BePulledIntoGroup;
        event CbGeneric<string, string> BeRemovedFromGroup;
        event CbGeneric<GroupInfo, string> BeInvitedJoinGroup;
        event CbGeneric<string, string, string> GroupTagChanged;

        void JoinGroup(string groupID);
        void QuitGroup(string groupID);
        void PullIntoGroup(string groupID, List<string> toPullMembers);
        void RemoveFromGroup(string groupID, List<string> toRemoveMembers);
        void InviteJoinGroup(string groupID, List<string> toInviteMembers);
        GroupInfo GetGroupInformation(string groupID, bool useLocalCache);
        List<string> GetMyGroups();
        List<string> GetOnlineGroupmates();
        void SetGroupTag(string groupID, string newTag);
        void ClearLocalCache();
        void Broadcast(string groupID, int messageType, byte[] messageContent, string broadcastID);
    }
}
