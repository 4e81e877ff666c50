/*
 * Keeps a client's view of dynamic groups in step with a server. Each request method builds a
 * contract and wraps it through the ContractFactory with the current user ID, a message type from
 * the DynamicGroupMessageTypeRoom and a server token derived from the group ID. One-way requests
 * go out through the MessageChannel's Send, and lookups use Query and read the reply back through
 * the same factory. The internal notice methods take the server's pushed notices, patch the shared
 * group cache first and then raise the matching public event, so handlers already see the updated
 * cache. Once SetCurrentUserId has subscribed, a connection interruption empties the group cache.
 */
namespace GroupClient
{
    /// <summary>
    /// Client side of dynamic groups. It sends group requests to the server, keeps a local cache of
    /// group details and raises events for the notices the server pushes. Call SetMessageTypeRoom,
    /// SetEngine, SetChannel and SetLocalIdentity before SetCurrentUserId or any request, because
    /// every method uses those fields without a null check.
    /// </summary>
    class DynamicGroupOutterImpl : ESPlus.Application.DynamicGroup.Passive.IDynamicGroupOutter
    {
        /// <summary>
        /// Local cache from group ID to GroupInfo, shared by the request methods and the notice
        /// handlers. Entries arrive from server lookups, joins, invitations and being pulled in,
        /// and leave on quit, on being removed, on ClearLocalCache and on connection interruption.
        /// Handlers that find no entry still raise their event but patch nothing.
        /// </summary>
        private ESBasic.ObjectManagement.Managers.SafeDictionary<string, ESPlus.Application.DynamicGroup.GroupInfo> groups = new ESBasic.ObjectManagement.Managers.SafeDictionary<string, ESPlus.Application.DynamicGroup.GroupInfo>();


        /// <summary>
        /// 记录组友的在线状态（true 为在线，false 为掉线）
        /// </summary>
        private ESBasic.ObjectManagement.Managers.ObjectManager<string, bool> groupmateStates = new ESBasic.ObjectManagement.Managers.ObjectManager<string, bool>();

        /// <summary>
        /// Supplies the message type for every request; Query calls pass the same type again for
        /// the reply they expect.
        /// </summary>
        private ESPlus.Application.DynamicGroup.DynamicGroupMessageTypeRoom messageTypes;

        /// <summary>
        /// Arguments in raised order: group ID, sender ID, message type, content bytes, broadcast
        /// ID.
        /// </summary>
        public event ESBasic.CbGeneric<string, string, int, byte[], string> BroadcastReceived;

        /// <summary>
        /// Raised with the member ID when a notice changes that member's recorded state to offline,
        /// or on the first offline notice for a member not yet recorded.
        /// </summary>
        public event ESBasic.CbGeneric<string> GroupmateOffline;

        /// <summary>
        /// Raised with the member ID unless the member is already recorded as online.
        /// </summary>
        public event ESBasic.CbGeneric<string> GroupmateOnline;

        /// <summary>
        /// Arguments: group ID, then the member who joined; raised even when the group is not
        /// cached.
        /// </summary>
        public event ESBasic.CbGeneric<string, string> SomeoneJoinGroup;

        /// <summary>
        /// Arguments: group ID, then the member who quit.
        /// </summary>
        public event ESBasic.CbGeneric<string, string> SomeoneQuitGroup;

        /// <summary>
        /// Arguments: group ID, the members pulled in, broadcast ID.
        /// </summary>
        public event ESBasic.CbGeneric<string, System.Collections.Generic.List<string>, string> SomeoneBePulledIntoGroup;

        /// <summary>
        /// Arguments: group ID, the members removed, broadcast ID.
        /// </summary>
        public event ESBasic.CbGeneric<string, System.Collections.Generic.List<string>, string> SomeoneBeRemovedFromGroup;

        /// <summary>
        /// 用于收到被拉入某个组的通知
        /// </summary>
        public event ESBasic.CbGeneric<ESPlus.Application.DynamicGroup.GroupInfo, string> BePulledIntoGroup;

        /// <summary>
        /// 用于收到被从某个组移除的通知
        /// </summary>
        public event ESBasic.CbGeneric<string, string> BeRemovedFromGroup;

        /// <summary>
        /// 用于收到被邀请到某个组的通知
        /// </summary>
        public event ESBasic.CbGeneric<ESPlus.Application.DynamicGroup.GroupInfo, string> BeInvitedJoinGroup;

        /// <summary>
        /// Arguments: group ID, new tag, broadcast ID.
        /// </summary>
        public event ESBasic.CbGeneric<string, string, string> GroupTagChanged;

        //广播
        internal void RaiseBroadcastReceived(string groupID, string senderID, int messageType, byte[] messageContent, string broadcastID)
        {
            // When no handler is attached the notice is dropped; nothing here queues it for later
            // subscribers.
            if (this.BroadcastReceived is not null)
            {
                this.BroadcastReceived(groupID, senderID, messageType, messageContent, broadcastID);
            }
        }

        //我被邀请加入某个组
        internal void AddInvitedGroup(ESPlus.Application.DynamicGroup.GroupInfo groupInfo, string broadcastID)
        {
            // The invited group is cached before any join request, so a later GetGroupInformation
            // with useLocalCache true answers from it without asking the server.
            groups.Add(groupInfo.ID, groupInfo);
            if (this.BeInvitedJoinGroup is not null)
            {
                this.BeInvitedJoinGroup(groupInfo, broadcastID);
            }
        }
        //某个人加入某个组
        internal void HandleSomeoneJoinGroup(string groupID, string memberID)
        {
            // Only an already cached member list is patched; an uncached group is not fetched
            // here.
            var groupInfo = this.groups.Get(groupID);
            if (groupInfo is not null)
            {
                groupInfo.Members.Add(memberID);
            }
            if (this.SomeoneJoinGroup is not null)
            {
                this.SomeoneJoinGroup(groupID, memberID);
            }
        }

        //某个人退出某个组
        internal void HandleSomeoneQuitGroup(string groupID, string memberID)
        {
            var groupInfo = this.groups.Get(groupID);
            if (groupInfo is not null)
            {
                groupInfo.Members.Remove(memberID);
            }
            if (this.SomeoneQuitGroup is not null)
            {
                this.SomeoneQuitGroup(groupID, memberID);
            }
        }

        //某些人被拉入了某个组
        internal void HandleSomeonePulledIntoGroup(string groupID, System.Collections.Generic.List<string> members, string broadcastID)
        {
            var groupInfo = this.groups.Get(groupID);
            if (groupInfo is not null)
            {
                groupInfo.Members.AddRange(members);
            }
            if (this.SomeoneBePulledIntoGroup is not null)
            {
                this.SomeoneBePulledIntoGroup(groupID, members, broadcastID);
            }
        }

        //某些人被从某个组中移除
        internal void HandleSomeoneRemovedFromGroup(string groupID, System.Collections.Generic.List<string> members, string broadcastID)
        {
            var groupInfo = this.groups.Get(groupID);
            if (groupInfo is not null)
            {
                foreach (var member in members)
                {
                    groupInfo.Members.Remove(member);
                }
            }
            if (this.SomeoneBeRemovedFromGroup is not null)
            {
                this.SomeoneBeRemovedFromGroup(groupID, members, broadcastID);
            }
        }

        //我被拉入到某个组了
        internal void HandleBePulledIntoGroup(ESPlus.Application.DynamicGroup.GroupInfo groupInfo, string broadcastID)
        {
            // Cached from the pushed GroupInfo before handlers run, so they can read it without a
            // server lookup.
            this.groups.Add(groupInfo.ID, groupInfo);
            if (this.BePulledIntoGroup is not null)
            {
                this.BePulledIntoGroup(groupInfo, broadcastID);
            }
        }

        //我被从某个组中移除了
        internal void HandleBeRemovedFromGroup(string groupID, string broadcastID)
        {
            // The entry is dropped before handlers run, so a handler calling GetGroupInformation
            // for this group goes to the server.
            this.groups.Remove(groupID);
            if (this.BeRemovedFromGroup is not null)
            {
                this.BeRemovedFromGroup(groupID, broadcastID);
            }
        }

        /// <summary>
        /// Sets the cached Tag first, then reports the change; an uncached group only gets the
        /// event.
        /// </summary>
        internal void ApplyGroupTag(string groupID, string newTag, string broadcastID)
        {
            var groupInfo = this.groups.Get(groupID);
            if (groupInfo is not null)
            {
                groupInfo.Tag = newTag;
            }
            if (this.GroupTagChanged is not null)
            {
                this.GroupTagChanged(groupID, newTag, broadcastID);
            }
        }


        //某个陌生的组友掉线离开
        internal void HandleGroupmateOffline(string memberID)
        {
            // Stays false for a member with no recorded state, so the first offline notice for
            // such a member is reported.
            bool equalOffline = false;
            if (this.groupmateStates.Contains(memberID))
            {
                equalOffline = !this.groupmateStates.Get(memberID);
            }
            // Example: member A unrecorded, offline notice raises the event and stores false; a
            // second offline notice reads false, sets equalOffline and returns silently; an online
            // notice then raises GroupmateOnline and stores true.
            if (equalOffline)
            {
                return;
            }
            this.groupmateStates.Add(memberID, false);
            if (this.GroupmateOffline is not null)
            {
                this.GroupmateOffline(memberID);
            }
        }

        //某个陌生的组友获得的上线通知
        internal void HandleGroupmateOnline(string memberID)
        {
            // The same filter in the other direction: returns only when the member is recorded and
            // already online.
            if (this.groupmateStates.Contains(memberID) && this.groupmateStates.Get(memberID))
            {
                return;
            }
            this.groupmateStates.Add(memberID, true);
            if (this.GroupmateOnline is not null)
            {
                this.GroupmateOnline(memberID);
            }
        }

        /// <summary>
        /// Set true by SetCurrentUserId and reset nowhere in this class.
        /// </summary>
        private bool isStarted;

        private string currentUserID;

        private Transport2.MessageChannel messageSender;

        private Monitoring.ConnectionStatusReporter listenSettings;

        private Dispatch2.ContractFactory messageFactory;

        public void SetMessageTypeRoom(ESPlus.Application.DynamicGroup.DynamicGroupMessageTypeRoom messageTypeRoom)
        {
            this.messageTypes = messageTypeRoom;
        }

        public void SetEngine(Monitoring.ConnectionStatusReporter settings)
        {
            this.listenSettings = settings;
        }

        public void SetChannel(Transport2.MessageChannel sender)
        {
            this.messageSender = sender;
        }

        public void SetLocalIdentity(Dispatch2.ContractFactory factory)
        {
            this.messageFactory = factory;
        }

        public bool GetIsStarted()
        {
            return this.isStarted;
        }

        public void SetCurrentUserId(string userID)
        {
            this.currentUserID = userID;
            // Subscribes here, so listenSettings must be set before SetCurrentUserId. Calling it
            // twice subscribes the handler twice.
            this.listenSettings.ConnectionInterrupted += this.OnConnectionInterrupted;
            this.isStarted = true;
        }

        /// <summary>
        /// Only the group cache is cleared; recorded groupmate states survive, so after
        /// reconnecting a notice matching the last recorded state is still filtered.
        /// </summary>
        private void OnConnectionInterrupted()
        {
            this.groups.Clear();
        }

        public void JoinGroup(string groupID)
        {
            // The server token is worked out from the group ID and handed to CreateMessage along
            // with the sender and message type.
            var serverToken4 = SelneVex.NetServer.GetServerTokenFromGroupID(groupID);
            var args = new ESPlus.Application.DynamicGroup.GroupContract(groupID);
            var request4 = this.messageFactory.CreateMessage<ESPlus.Application.DynamicGroup.GroupContract>(this.currentUserID, this.messageTypes.JoinGroup, args, serverToken4);
            this.messageSender.Send(request4, true, SelneVex.ActionTypeOnChannelIsBusy.Continue);
            // The request goes out before this check, so rejoining a cached group still notifies
            // the server but skips the lookup.
            if (this.groups.Contains(groupID))
            {
                return;
            }
            // Waits for the server's reply; QueryGroupInformation has already cached it under the
            // server's ID, and the next line stores it again under the requested ID.
            var tup = this.QueryGroupInformation(groupID);
            this.groups.Add(groupID, tup);
        }

        public void QuitGroup(string groupID)
        {
            // The cache entry is dropped before the request is built, so it is gone even if
            // sending throws.
            this.groups.Remove(groupID);
            var serverToken3 = SelneVex.NetServer.GetServerTokenFromGroupID(groupID);
            var args = new ESPlus.Application.DynamicGroup.GroupContract(groupID);
            var request3 = this.messageFactory.CreateMessage<ESPlus.Application.DynamicGroup.GroupContract>(this.currentUserID, this.messageTypes.QuitGroup, args, serverToken3);
            this.messageSender.Send(request3, true, SelneVex.ActionTypeOnChannelIsBusy.Continue);
        }

        public void PullIntoGroup(string groupID, System.Collections.Generic.List<string> toPullMembers)
        {
            var serverToken2 = SelneVex.NetServer.GetServerTokenFromGroupID(groupID);
            var args = new ESPlus.Application.DynamicGroup.RecruitOrFireContract(groupID, toPullMembers, this.currentUserID);
            var request2 = this.messageFactory.CreateMessage<ESPlus.Application.DynamicGroup.RecruitOrFireContract>(this.currentUserID, this.messageTypes.PullIntoGroup, args, serverToken2);
            this.messageSender.Send(request2, true, SelneVex.ActionTypeOnChannelIsBusy.Continue);
            // The cache is patched right after sending, without waiting for any reply from the
            // server.
            var groupInformation = this.groups.Get(groupID);
            if (groupInformation is not null)
            {
                groupInformation.Members.AddRange(toPullMembers);
            }
        }

        public void RemoveFromGroup(string groupID, System.Collections.Generic.List<string> toRemoveMembers)
        {
            var serverToken1 = SelneVex.NetServer.GetServerTokenFromGroupID(groupID);
            var args = new ESPlus.Application.DynamicGroup.RecruitOrFireContract(groupID, toRemoveMembers, this.currentUserID);
            var request1 = this.messageFactory.CreateMessage<ESPlus.Application.DynamicGroup.RecruitOrFireContract>(this.currentUserID, this.messageTypes.RemoveFromGroup, args, serverToken1);
            this.messageSender.Send(request1, true, SelneVex.ActionTypeOnChannelIsBusy.Continue);
            // Removal from the cache likewise happens straight after sending, one listed member at
            // a time.
            var groupInformation = this.groups.Get(groupID);
            if (groupInformation is not null)
            {
                foreach (var member in toRemoveMembers)
                {
                    groupInformation.Members.Remove(member);
                }
            }
        }

        public void InviteJoinGroup(string groupID, System.Collections.Generic.List<string> toInviteMembers)
        {
            // Unlike pull and remove, an invitation leaves the local cache untouched.
            var serverToken = SelneVex.NetServer.GetServerTokenFromGroupID(groupID);
            var args = new ESPlus.Application.DynamicGroup.RecruitOrFireContract(groupID, toInviteMembers, this.currentUserID);
            var request = this.messageFactory.CreateMessage<ESPlus.Application.DynamicGroup.RecruitOrFireContract>(this.currentUserID, this.messageTypes.InviteJoinGroup, args, serverToken);
            this.messageSender.Send(request, true, SelneVex.ActionTypeOnChannelIsBusy.Continue);
        }

        public ESPlus.Application.DynamicGroup.GroupInfo GetGroupInformation(string groupID, bool useLocalCache)
        {
            // Example: useLocalCache true with the group cached returns the cached object with no
            // traffic; useLocalCache false, or no entry, queries the server, which also refreshes
            // the cache.
            if (!useLocalCache || !this.groups.Contains(groupID))
            {
                return this.QueryGroupInformation(groupID);
            }
            else
            {
                return this.groups.Get(groupID);
            }
        }

        //调用服务端的接口获取组信息
        private ESPlus.Application.DynamicGroup.GroupInfo QueryGroupInformation(string groupID)
        {
            var serverToken = SelneVex.NetServer.GetServerTokenFromGroupID(groupID);
            var args = new ESPlus.Application.DynamicGroup.GroupContract(groupID);
            var request = this.messageFactory.CreateMessage<ESPlus.Application.DynamicGroup.GroupContract>(this.currentUserID, this.messageTypes.GetGroupInfomation, args, serverToken);
            // Query returns the server's reply to this request, matched by the message type passed
            // as its second argument.
            var reply = this.messageSender.Query(request, this.messageTypes.GetGroupInfomation);
            var groupInfo = this.messageFactory.ReadMessage<ESPlus.Application.DynamicGroup.GroupInfo>(reply);
            // Keyed by the ID the server returns, not the ID that was asked for. An unknown group
            // comes back empty and is not cached.
            if (groupInfo != null)
            {
                this.groups.Add(groupInfo.ID, groupInfo);
            }
            return groupInfo;
        }

        public System.Collections.Generic.List<string> GetMyGroups()
        {
            // No contract body is needed, so SendEmpty builds the request from the user ID and
            // message type only; no server token is passed.
            var request = this.messageFactory.SendEmpty(this.currentUserID, this.messageTypes.GetMyGroups);
            var reply = this.messageSender.Query(request, this.messageTypes.GetMyGroups);

            // The list is not cached; every call asks the server again.
            return this.messageFactory.ReadMessage<System.Collections.Generic.List<string>>(reply);
        }

        public System.Collections.Generic.List<string> GetOnlineGroupmates()
        {
            var request = this.messageFactory.SendEmpty(this.currentUserID, this.messageTypes.GetOnlineGroupmates);
            // Reads the server's list directly; groupmateStates is neither consulted nor updated.
            var reply = this.messageSender.Query(request, this.messageTypes.GetOnlineGroupmates);

            return this.messageFactory.ReadMessage<System.Collections.Generic.List<string>>(reply);
        }

        public void SetGroupTag(string groupID, string newTag)
        {
            var serverToken = SelneVex.NetServer.GetServerTokenFromGroupID(groupID);
            // The cached Tag is not touched here; it changes only when ApplyGroupTag handles the
            // matching notice.
            var args = new ESPlus.Application.DynamicGroup.SetGroupTagContract(groupID, newTag);
            var request = this.messageFactory.CreateMessage<ESPlus.Application.DynamicGroup.SetGroupTagContract>(this.currentUserID, this.messageTypes.SetGroupTag, args, serverToken);
            this.messageSender.Send(request, true, SelneVex.ActionTypeOnChannelIsBusy.Continue);
        }

        public void ClearLocalCache()
        {
            // Same effect as a connection interruption: groupmateStates is left as it is.
            this.groups.Clear();
        }

        public void Broadcast(string groupID, int messageType, byte[] messageContent, string broadcastID)
        {
            var serverToken = SelneVex.NetServer.GetServerTokenFromGroupID(groupID);
            var args = new ESPlus.Application.DynamicGroup.BroadcastContract2(groupID, messageType, messageContent, broadcastID);
            var request = this.messageFactory.CreateMessage<ESPlus.Application.DynamicGroup.BroadcastContract2>(this.currentUserID, this.messageTypes.Broadcast, args, serverToken);
            // Goes to the server rather than over a P2P channel; the server hands it to the
            // members. The broadcastID given here travels with the message and comes back to
            // receivers in BroadcastReceived.
            this.messageSender.SendToServer(request, true, SelneVex.ActionTypeOnChannelIsBusy.Continue);
        }
    }
}
