using System.Collections.Generic;

namespace DynamicGroupControllers
{
    /// <summary>
    /// The dynamic groups of this server and their members. A group comes into being with its
    /// first member and is dropped when its last member leaves. By default a member who goes
    /// offline quits the groups he is in; SetGroupActionType changes that per group.
    /// </summary>
    internal class GroupStore
    {
        private object locker = new object();
        private Dictionary<string, GroupEntry> groups = new Dictionary<string, GroupEntry>();
        private Dictionary<string, bool> quitOnOffline = new Dictionary<string, bool>();

        /// <summary>
        /// Null when there is no such group.
        /// </summary>
        public GroupEntry GetGroup(string groupID)
        {
            lock (this.locker)
            {
                GroupEntry group;
                this.groups.TryGetValue(groupID, out group);
                return group;
            }
        }

        public List<string> GetGroupList()
        {
            lock (this.locker)
            {
                return new List<string>(this.groups.Keys);
            }
        }

        /// <summary>
        /// Null when there is no such group.
        /// </summary>
        public List<string> GetMembers(string groupID)
        {
            GroupEntry group = this.GetGroup(groupID);
            return group == null ? null : group.Members.GetAll();
        }

        public List<string> GetGroupsOfMember(string member)
        {
            lock (this.locker)
            {
                List<string> list = new List<string>();
                foreach (GroupEntry group in this.groups.Values)
                {
                    if (group.Members.Contains(member))
                    {
                        list.Add(group.GroupID);
                    }
                }
                return list;
            }
        }

        /// <summary>
        /// The members of all groups the member is in, each once, the member included.
        /// </summary>
        public List<string> GetGroupmates(string member)
        {
            lock (this.locker)
            {
                HashSet<string> groupmates = new HashSet<string>();
                foreach (GroupEntry group in this.groups.Values)
                {
                    if (group.Members.Contains(member))
                    {
                        groupmates.UnionWith(group.Members.GetAll());
                    }
                }
                return new List<string>(groupmates);
            }
        }

        /// <summary>
        /// True when the group was created by this join.
        /// </summary>
        public bool JoinGroup(string groupID, string member)
        {
            return this.AddMembers(groupID, new List<string> { member });
        }

        /// <summary>
        /// True when the group was left empty and dropped.
        /// </summary>
        public bool QuitGroup(string groupID, string member)
        {
            return this.RemoveMembers(groupID, new List<string> { member });
        }

        /// <summary>
        /// True when the group was created for these members.
        /// </summary>
        public bool AddMembers(string groupID, List<string> members)
        {
            lock (this.locker)
            {
                GroupEntry group;
                bool created = !this.groups.TryGetValue(groupID, out group);
                if (created)
                {
                    group = new GroupEntry(groupID);
                    this.groups.Add(groupID, group);
                }
                group.Members.Add(members);
                return created;
            }
        }

        /// <summary>
        /// True when the group was left empty and dropped.
        /// </summary>
        public bool RemoveMembers(string groupID, List<string> members)
        {
            lock (this.locker)
            {
                GroupEntry group;
                if (!this.groups.TryGetValue(groupID, out group))
                {
                    return false;
                }
                foreach (string member in members)
                {
                    group.Members.Remove(member);
                }
                if (group.Members.Count > 0)
                {
                    return false;
                }
                this.groups.Remove(groupID);
                return true;
            }
        }

        /// <summary>
        /// The group's members become the given ones; the group is created when missing.
        /// </summary>
        public void PresetGroup(string groupID, List<string> members)
        {
            lock (this.locker)
            {
                GroupEntry group;
                if (!this.groups.TryGetValue(groupID, out group))
                {
                    group = new GroupEntry(groupID);
                    this.groups.Add(groupID, group);
                }
                group.Members.Clear();
                group.Members.Add(members);
            }
        }

        public void SetGroupTag(string groupID, string tag)
        {
            GroupEntry group = this.GetGroup(groupID);
            if (group != null)
            {
                group.Tag = tag;
            }
        }

        public string GetGroupTag(string groupID)
        {
            GroupEntry group = this.GetGroup(groupID);
            return group == null ? null : group.Tag;
        }

        /// <summary>
        /// Whether a member of the group who goes offline quits it at once.
        /// </summary>
        public void SetGroupActionType(string groupID, bool executeImmediately)
        {
            lock (this.locker)
            {
                this.quitOnOffline[groupID] = executeImmediately;
            }
        }

        public bool IsQuitOnOffline(string groupID)
        {
            lock (this.locker)
            {
                bool executeImmediately;
                return !this.quitOnOffline.TryGetValue(groupID, out executeImmediately) || executeImmediately;
            }
        }
    }
}
