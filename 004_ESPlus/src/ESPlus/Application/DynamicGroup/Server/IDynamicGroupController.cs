using System.Collections.Generic;
using ESBasic;

namespace ESPlus.Application.DynamicGroup.Server
{
    /// <summary>
    /// The server's dynamic-group controller: groups made and dropped, members joining, quitting, pulled
    /// in and removed, the group tag and broadcasts within a group.
    /// </summary>
    public interface IDynamicGroupController
    {
        /// <summary>
        /// A group was created (group ID).
        /// </summary>
        event CbGeneric<string> GroupCreated;
        /// <summary>
        /// A group was destroyed (group ID).
        /// </summary>
        event CbGeneric<string> GroupDestroyed;
        /// <summary>
        /// Someone joined a group (group ID, user ID).
        /// </summary>
        event CbGeneric<string, string> SomeoneJoinGroup;
        /// <summary>
        /// Someone quit a group (group ID, user ID).
        /// </summary>
        event CbGeneric<string, string> SomeoneQuitGroup;
        /// <summary>
        /// Members were pulled into a group (group ID, members, operator).
        /// </summary>
        event CbGeneric<string, List<string>, string> SomeoneBePulledIntoGroup;
        /// <summary>
        /// Members were removed from a group (group ID, members, operator).
        /// </summary>
        event CbGeneric<string, List<string>, string> SomeoneBeRemovedFromGroup;
        /// <summary>
        /// A member broadcast in a group (broadcaster, group ID, information type, content, tag).
        /// </summary>
        event CbGeneric<string, string, int, byte[], string> BroadcastReceived;
        /// <summary>
        /// A group's tag changed (group ID, tag, operator).
        /// </summary>
        event CbGeneric<string, string, string> GroupTagChanged;

        /// <summary>
        /// Sets the group's tag and tells the members.
        /// </summary>
        void SetGroupTag(string groupID, string tag);

        /// <summary>
        /// Pulls the members into the group, creating it when missing.
        /// </summary>
        void PullIntoGroup(string groupID, List<string> members);

        /// <summary>
        /// Removes the members from the group.
        /// </summary>
        void RemoveFromGroup(string groupID, List<string> members);

        /// <summary>
        /// The members of every group the user is in.
        /// </summary>
        List<string> GetGroupmates(string userID);

        /// <summary>
        /// The IDs of all groups.
        /// </summary>
        List<string> GetGroupList();

        /// <summary>
        /// Whether a member who goes offline quits the group at once.
        /// </summary>
        void SetGroupActionType(string groupID, bool executeImmediately);

        /// <summary>
        /// Presets the group's members.
        /// </summary>
        void PresetGroup(string groupID, List<string> members);

        /// <summary>
        /// The groups the user is in.
        /// </summary>
        List<string> GetUserGroups(string userID);

        /// <summary>
        /// Sends the content to every member of the group.
        /// </summary>
        void Broadcast(string groupID, int informationType, byte[] content, string tag);
    }
}
