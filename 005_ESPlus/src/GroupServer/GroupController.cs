/*
 * Runs the server side of dynamic groups: it answers group requests from clients, changes
 * membership in a shared group store, and pushes notices to the affected users. ProcessMessage
 * checks the incoming message type against the configured type room one type at a time. Only the
 * online-groupmates, my-groups and group-information queries get a reply; every other branch
 * returns null after updating the store and sending notices. Notices are built once and
 * re-addressed by overwriting Header.DestUserID before each send. Platform connect and disconnect
 * events, hooked by SubscribePlatformEvents, tell groupmates about presence changes and drop users
 * from groups marked quit-on-offline. The setters must be assigned before use, because fields are
 * dereferenced without null checks.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace GroupServer
{
    internal class GroupController : HandlerBase, ESPlus.Application.DynamicGroup.Server.IDynamicGroupController
    {
        /// <summary>
        /// Raised only when a client sends a broadcast through ProcessMessage, with the sender ID,
        /// group ID, information type, content bytes and tag. The public Broadcast method does not
        /// raise it.
        /// </summary>
        public event ESBasic.CbGeneric<string, string, int, byte[], string> BroadcastReceived;

        /// <summary>
        /// Every membership read and write in this class goes through this store, so all handlers
        /// share the same group state through it.
        /// </summary>
        private GroupStore groupStore;
        private ESPlus.Application.DynamicGroup.DynamicGroupMessageTypeRoom messageTypes;
        private ChannelMessages.MessageFactory messageFactory;
        private SelneVex.Server.UserManagement.IUserManager userManager;
        private SelneVex.Server.UserManagement.IPlatformUserManager platformUserManager;
        private MessageSender messageSender;
        private GroupListProvider groupListProvider;
        private ESBasic.Loggers.IAgileLogger logger;

        /// <summary>
        /// GroupCreated fires when JoinGroup or AddMembers returns true. GroupDestroyed fires when
        /// QuitGroup or RemoveMembers returns true.
        /// </summary>
        public event ESBasic.CbGeneric<string> GroupCreated;
        public event ESBasic.CbGeneric<string> GroupDestroyed;
        public event ESBasic.CbGeneric<string, string> SomeoneJoinGroup;
        public event ESBasic.CbGeneric<string, string> SomeoneQuitGroup;
        /// <summary>
        /// The third argument is the operator ID. It is null when the public PullIntoGroup or
        /// RemoveFromGroup overloads are used, and the requesting user's ID when the call comes
        /// from a client message.
        /// </summary>
        public event ESBasic.CbGeneric<string, List<string>, string> SomeoneBePulledIntoGroup;
        public event ESBasic.CbGeneric<string, List<string>, string> SomeoneBeRemovedFromGroup;
        public event ESBasic.CbGeneric<string, string, string> GroupTagChanged;

        public ESPlus.Application.DynamicGroup.DynamicGroupMessageTypeRoom MessageTypes
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { this.messageTypes = value; }
        }

        public ChannelMessages.MessageFactory MessageFactory
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { this.messageFactory = value; }
        }

        public SelneVex.Server.UserManagement.IUserManager UserManager
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { this.userManager = value; }
        }

        public SelneVex.Server.UserManagement.IPlatformUserManager PlatformUserManager
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { this.platformUserManager = value; }
        }

        public MessageSender MessageSender
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this.messageSender; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { this.messageSender = value; }
        }

        public GroupListProvider GroupListProvider
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { this.groupListProvider = value; }
        }

        public ESBasic.Loggers.IAgileLogger Logger
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { this.logger = value ?? new ESBasic.Loggers.EmptyAgileLogger(); }
        }

        /// <summary>
        /// Call this after PlatformUserManager is set. Each call adds the handlers again, so
        /// calling it twice would send every presence notice twice.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SubscribePlatformEvents()
        {
            this.platformUserManager.UserDisconnected += this.OnUserDisconnected;
            this.platformUserManager.UserConnected += this.OnUserConnected;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnUserConnected(string param, string intoken)
        {
            // GetGroupmates gives the user IDs of the connecting user's groupmates; the loop below
            // sends each of them an online notice.
            List<string> groupIds = this.groupStore.GetGroupmates(param);
            var notify = this.messageFactory.CreateMessage(EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(2714), this.messageTypes.GroupmateOnlineNotify, new ESPlus.Application.DynamicGroup.UserContract(param));
            foreach (string just in groupIds)
            {
                // Skips the user who just connected in case the groupmate list contains them.
                if (just == param)
                {
                    continue;
                }
                // One message instance serves every recipient. Only the destination field changes
                // between sends.
                notify.Header.DestUserID = just;
                this.messageSender.SendMessage(true, notify, just,
                    SelneVex.ActionTypeOnChannelIsBusy.Continue);

            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnUserDisconnected(string param, string intoken)
        {
            // Uses the same fan-out as the online case, but with the offline notice type.
            List<string> groupIds = this.groupStore.GetGroupmates(param);
            var notify = this.messageFactory.CreateMessage(EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(2714), this.messageTypes.GroupmateOfflineNotify, new ESPlus.Application.DynamicGroup.UserContract(param));
            foreach (string just2 in groupIds)
            {
                if (just2 == param)
                {
                    continue;
                }
                notify.Header.DestUserID = just2;
                this.messageSender.SendMessage(true, notify, just2,
                    SelneVex.ActionTypeOnChannelIsBusy.Continue);
            }

            // Second phase: the user's group memberships are walked, and only groups flagged
            // quit-on-offline lose the user. In other groups the user stays a member while
            // offline.
            List<string> group = this.groupStore.GetGroupsOfMember(param);
            foreach (string just in group)
            {
                bool flag = this.groupStore.IsQuitOnOffline(just);
                if (!flag)
                {
                    continue;
                }
                // A true result is treated as the group having been destroyed. The quit event is
                // raised first and the destroyed event second, matching the order in the
                // client-driven quit branch.
                bool destroyed = this.groupStore.QuitGroup(just, param);
                if (this.SomeoneQuitGroup != null)
                {
                    this.SomeoneQuitGroup.Invoke(just, param);
                }
                if (destroyed && null != this.GroupDestroyed)
                {
                    this.GroupDestroyed.Invoke(just);
                }
                var someneQuit = this.messageFactory.CreateMessage(EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(2714), this.messageTypes.SomeoneQuitGroupNotify, new ESPlus.Application.DynamicGroup.GroupNotifyContract(just, param));
                // Members are read after the quit, so the leaver is normally gone already; the
                // check against param still guards the sends. Null here means nothing is left to
                // notify, and the loop moves to the next group.
                List<string> groupmates = this.groupStore.GetMembers(just);
                if (groupmates == null)
                {
                    continue;
                }
                foreach (string just2 in groupmates)
                {
                    if (just2 != param)
                    {
                        someneQuit.Header.DestUserID = just2;
                        this.messageSender.SendMessage(true, someneQuit, just2,
                            SelneVex.ActionTypeOnChannelIsBusy.Continue);
                    }
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanProcess(int type)
        {
            return this.messageTypes.Contains(type);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public MessageModels.Message ProcessMessage(MessageModels.Message request)
        {
            // The response header is built for every request but only used by the three query
            // branches that return a reply.
            var utility = this.messageFactory.CreateResponseHeader(request.Header);
            MessageModels.Message value;
            bool flag = request.Header.MessageType == this.messageTypes.JoinGroup;
            if (flag)
            {
                var joinInfo = this.messageFactory.ReadMessage<ESPlus.Application.DynamicGroup.GroupContract>(request);
                // Members are read before the join, so the join notice goes to the people who were
                // already in the group. The joiner is filtered out below in case the list contains
                // them.
                List<string> members = this.groupStore.GetMembers(joinInfo.GroupID);
                // A true result means this join created the group; GroupCreated is raised only
                // after the existing members have been notified.
                bool flag2 = this.groupStore.JoinGroup(joinInfo.GroupID, request.Header.UserID);
                var notify = this.messageFactory.CreateMessage(EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(2714), this.messageTypes.SomeoneJoinGroupNotify, new ESPlus.Application.DynamicGroup.GroupNotifyContract(joinInfo.GroupID, request.Header.UserID));
                if (members != null)
                {
                    foreach (string just in members)
                    {
                        if (just != request.Header.UserID)
                        {
                            notify.Header.DestUserID = just;
                            this.messageSender.SendMessage(true, notify, just,
                                SelneVex.ActionTypeOnChannelIsBusy.Continue);
                        }
                    }
                }
                if (flag2)
                {
                    if (null != this.GroupCreated)
                    {
                        this.GroupCreated.Invoke(joinInfo.GroupID);
                    }
                }
                if (this.SomeoneJoinGroup != null)
                {
                    this.SomeoneJoinGroup.Invoke(joinInfo.GroupID, request.Header.UserID);
                }
                // Join has no reply message; the outcome reaches the other members only through
                // the notices and events above.
                value = null;
            }
            else
            {
                bool flag3 = request.Header.MessageType == this.messageTypes.QuitGroup;
                if (flag3) 
                {
                    var info = this.messageFactory.ReadMessage<ESPlus.Application.DynamicGroup.GroupContract>(request);
                    // Groupmates are captured before the quit, so the remaining members can still
                    // be notified even if the quit removes the group and a later GetMembers would
                    // return null. For example, with members A and B, if B quits then A is
                    // notified and B is skipped as the requester.
                    List<string> groupmates = this.groupStore.GetMembers(info.GroupID);
                    bool flag4 = this.groupStore.QuitGroup(info.GroupID, request.Header.UserID);
                    MessageModels.Message notify3 = this.messageFactory.CreateMessage(EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(2714), this.messageTypes.SomeoneQuitGroupNotify, new ESPlus.Application.DynamicGroup.GroupNotifyContract(info.GroupID, request.Header.UserID));
                    if (groupmates != null)
                    {
                        foreach (string just in groupmates)
                        {
                            if (just != request.Header.UserID)
                            {
                                notify3.Header.DestUserID = just;
                                this.messageSender.SendMessage(true, notify3, just, SelneVex.ActionTypeOnChannelIsBusy.Continue);
                            }
                        }
                    }
                    if (this.SomeoneQuitGroup != null)
                    {
                        this.SomeoneQuitGroup.Invoke(info.GroupID, request.Header.UserID);
                    }
                    if (flag4)
                    {
                        if (null != this.GroupDestroyed)
                        {
                            this.GroupDestroyed.Invoke(info.GroupID);
                        }   
                    }
                    value = null;
                }
                else
                {
                    bool flag5 = request.Header.MessageType == this.messageTypes.GetOnlineGroupmates;
                    if (flag5)
                    {
                        // GetGroupmates collects groupmates across all of the requester's groups.
                        // SelectOnlineUserFrom then narrows that list to connected users, which
                        // becomes the reply body.
                        List<string> groupmates = this.groupStore.GetGroupmates(request.Header.UserID);
                        List<string> onlines2 = this.platformUserManager.SelectOnlineUserFrom(groupmates);
                        value = this.messageFactory.CreateMessage(utility, onlines2);
                    }
                    else
                    {
                        bool flag6 = request.Header.MessageType == this.messageTypes.GetMyGroups;
                        if (flag6)
                        {
                            // Group IDs from the store come first. When a GroupListProvider is
                            // set, the IDs from its zX9B4aDCvP call for the same user are appended
                            // as they are, with no duplicate removal.
                            List<string> groupIds = this.groupStore.GetGroupsOfMember(request.Header.UserID);
                            if (this.groupListProvider != null)
                            {
                                groupIds.AddRange(this.groupListProvider.zX9B4aDCvP(request.Header.UserID));
                            }
                            value = this.messageFactory.CreateMessage(utility, groupIds);
                        }
                        else
                        {
                            bool flag7 = request.Header.MessageType == this.messageTypes.GetGroupInfomation;
                            if (flag7)
                            {
                                var groupCt = this.messageFactory.ReadMessage<ESPlus.Application.DynamicGroup.GroupContract>(request);
                                var info2 = this.groupStore.GetGroup(groupCt.GroupID);
                                // When the group does not exist, info2 is null and the reply
                                // carries null instead of group information.
                                value = this.messageFactory.CreateMessage(utility, info2?.ToGroupInfo());
                            }
                            else
                            {
                                bool flag8 = request.Header.MessageType == this.messageTypes.SetGroupTag;
                                if (flag8)
                                {
                                    ESPlus.Application.DynamicGroup.SetGroupTagContract contract = this.messageFactory.ReadMessage<ESPlus.Application.DynamicGroup.SetGroupTagContract>(request);
                                    // The requester is passed as operator, so they are left out of
                                    // the tag-changed notice that other members receive.
                                    this.SetGroupTag(contract.GroupID, contract.Tag, request.Header.UserID);
                                    value = null;
                                }
                                else
                                {
                                    bool flag9 = request.Header.MessageType == this.messageTypes.Broadcast;
                                    if (flag9)
                                    {
                                        // The event is raised before forwarding. The original
                                        // request message is then resent to every member except
                                        // the sender, re-addressed through its own header.
                                        ESPlus.Application.DynamicGroup.BroadcastContract2 content = this.messageFactory.ReadMessage<ESPlus.Application.DynamicGroup.BroadcastContract2>(request);
                                        bool flag10 = this.BroadcastReceived != null;
                                        if (flag10)
                                        {
                                            this.BroadcastReceived.Invoke(request.Header.UserID, content.GroupID, content.InformationType, content.Content, content.Tag);
                                        }
                                        List<string> groupMembers = this.groupStore.GetMembers(content.GroupID);
                                        if ( groupMembers != null)
                                        {
                                            foreach (string uerid in groupMembers)
                                            {
                                                if ( uerid != request.Header.UserID)
                                                {
                                                    request.Header.DestUserID = uerid;
                                                    this.messageSender.SendMessage(true, request, uerid, SelneVex.ActionTypeOnChannelIsBusy.Continue);
                                                }
                                            }
                                        }
                                        value = null;
                                    }
                                    else
                                    {
                                        bool flag12 = request.Header.MessageType == this.messageTypes.InviteJoinGroup;
                                        if (flag12)
                                        {
                                            var contract = this.messageFactory.ReadMessage<ESPlus.Application.DynamicGroup.RecruitOrFireContract>(request);
                                            // An invitation to an unknown group is dropped without
                                            // a reply. For a known group, the invitees only
                                            // receive a notice with the group information and the
                                            // inviter's ID; the store is not changed, so joining
                                            // is left to a later JoinGroup request.
                                            UserInfo groupInfo = this.groupStore.GetGroup(contract.GroupID);
                                            if (groupInfo == null)
                                            {
                                                value = null;
                                            }
                                            else
                                            {
                                                var notify = this.messageFactory.CreateMessage(EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(2714), this.messageTypes.InvitedJoinGroupNotify, new ESPlus.Application.DynamicGroup.GroupNotifyContract2(groupInfo.ToGroupInfo(), request.Header.UserID));
                                                // Invitees are not checked against current
                                                // membership or the inviter, so every listed ID
                                                // receives the notice.
                                                foreach (string just in contract.Members)
                                                {
                                                    notify.Header.DestUserID = just;
                                                    this.messageSender.SendMessage(true, notify, just, SelneVex.ActionTypeOnChannelIsBusy.Continue);
                                                }
                                                value = null;
                                            }
                                        }
                                        else
                                        {
                                            bool flag13 = request.Header.MessageType == this.messageTypes.PullIntoGroup;
                                            if (flag13)
                                            {
                                                var contract = this.messageFactory.ReadMessage<ESPlus.Application.DynamicGroup.RecruitOrFireContract>(request);
                                                // Uses the same path as the public overload, except
                                                // that the requester is recorded as operator in the
                                                // notices and events.
                                                this.PullIntoGroup(contract.GroupID, contract.Members, request.Header.UserID);
                                                value = null;
                                            }
                                            else
                                            {
                                                bool flag14 = request.Header.MessageType == this.messageTypes.RemoveFromGroup;
                                                if (flag14)
                                                {
                                                    var contract = this.messageFactory.ReadMessage<ESPlus.Application.DynamicGroup.RecruitOrFireContract>(request);
                                                    // The requester becomes the operator;
                                                    // RemoveFromGroup handles the store update, the
                                                    // notices and the destroyed event.
                                                    this.RemoveFromGroup(contract.GroupID, contract.Members, request.Header.UserID);
                                                    value = null;
                                                }
                                                else
                                                {
                                                    // Unrecognised types fall through to a null reply;
                                                    // CanProcess is what restricts this method to types
                                                    // in the room.
                                                    value = null;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return value;
        }


        /// <summary>
        /// The tag is stored first. If GetMembers then returns null, the method returns early: the
        /// tag stays stored but no notice is sent and GroupTagChanged is not raised.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetGroupTag(string groupID, string tag, string operatorID)
        {
            this.groupStore.SetGroupTag(groupID, tag); 
            List<string> members = this.groupStore.GetMembers(groupID);
            if (null == members)
            {
                return;
            }

            var notify = this.messageFactory.CreateMessage(EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(2714), this.messageTypes.GroupTagChangedNotify, new ESPlus.Application.DynamicGroup.GroupTagChangedNotifyContract(groupID, tag, operatorID));
            foreach (string memerid in members)
            {
                // With a null operator (public overload), no member ID equals it, so every member
                // is notified.
                if (memerid != operatorID)
                {
                    notify.Header.DestUserID = memerid;
                    this.messageSender.SendMessage(true, notify, memerid, SelneVex.ActionTypeOnChannelIsBusy.Continue);
                }
            }
            if (this.GroupTagChanged != null)
            {
                this.GroupTagChanged.Invoke(groupID, tag, operatorID);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetGroupTag(string groupID, string tag)
        {
            // Server-initiated tag change: the null operator means no member is excluded from the
            // notice.
            this.SetGroupTag(groupID, tag, null);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PullIntoGroup(string groupID, List<string> members)
        {
            // Server-initiated pull: the null operator appears in the notices and in the
            // SomeoneBePulledIntoGroup event.
            this.PullIntoGroup(groupID, members, null);
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PullIntoGroup(string groupID, List<string> members, string operatorID)
        {
            // Existing members are captured before AddMembers, so the two notices reach separate
            // audiences. Example: in group G with A and B, A pulls C and D; C and D get the pulled
            // notice with the group information, and A and B get the notice listing C and D.
            List<string> oldOnlineMembers = this.groupStore.GetMembers(groupID);
            bool isFirst = this.groupStore.AddMembers(groupID, members);
            // Group information is read after the add, so the pulled users receive a member list
            // that already includes them.
            UserInfo info = this.groupStore.GetGroup(groupID);
            var pulledNotify = this.messageFactory.CreateMessage(EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(2714), this.messageTypes.PullIntoGroupNotify, new ESPlus.Application.DynamicGroup.GroupNotifyContract2(info.ToGroupInfo(), operatorID));
            foreach (string just in members)
            {
                pulledNotify.Header.DestUserID = just;
                this.messageSender.SendMessage(true, pulledNotify, just, SelneVex.ActionTypeOnChannelIsBusy.Continue);
            }
            var oldNotify = this.messageFactory.CreateMessage(EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(2714), this.messageTypes.SomeonePullIntoGroupNotify, new ESPlus.Application.DynamicGroup.RecruitOrFireContract(groupID, members, operatorID));

            // The old-member loop has no operator filter, so an operator who is already a member
            // also receives the someone-pulled notice.
            if (oldOnlineMembers != null)
            {
                foreach (string just in oldOnlineMembers)
                {
                    oldNotify.Header.DestUserID = just;
                    this.messageSender.SendMessage(true, oldNotify, just, SelneVex.ActionTypeOnChannelIsBusy.Continue);
                }
            }
            // AddMembers returning true means the group was created by this pull; GroupCreated
            // then fires before SomeoneBePulledIntoGroup.
            if (isFirst)
            {
                if (this.GroupCreated != null)
                {
                    this.GroupCreated.Invoke(groupID);
                }
            }
            if (this.SomeoneBePulledIntoGroup != null)
            {
                this.SomeoneBePulledIntoGroup.Invoke(groupID, members, operatorID);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveFromGroup(string groupID, List<string> members)
        {
            // Server-initiated removal, recorded with a null operator.
            this.RemoveFromGroup(groupID, members, null);
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RemoveFromGroup(string groupID, List<string> members, string operatorID)
        {
            // Members are removed before any notice is sent. A true result is later treated as the
            // group having been destroyed.
            bool clearTag = this.groupStore.RemoveMembers(groupID, members);
            // Each removed user gets the same notice, carrying the group ID and the operator.
            var notify = this.messageFactory.CreateMessage(EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(2714), this.messageTypes.RemoveFromGroupNotify, new ESPlus.Application.DynamicGroup.GroupNotifyContract(groupID, operatorID));
            foreach (string just in members)
            {
                notify.Header.DestUserID = just;
                this.messageSender.SendMessage(true, notify, just, SelneVex.ActionTypeOnChannelIsBusy.Continue);
            }
            // The remaining members are read after the removal, so removed users get only the
            // removal notice and not the someone-removed notice. No operator filter is applied
            // here.
            List<string> groupmates = this.groupStore.GetMembers(groupID);
            var notify2 = this.messageFactory.CreateMessage(EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(2714), this.messageTypes.SomeoneRemoveFromGroupNotify, new ESPlus.Application.DynamicGroup.RecruitOrFireContract(groupID, members, operatorID));
            if (groupmates != null)
            {
                foreach (string just in groupmates)
                {
                    notify2.Header.DestUserID = just;
                    this.messageSender.SendMessage(true, notify2, just, 
                        SelneVex.ActionTypeOnChannelIsBusy.Continue);
                }
            }

            if (this.SomeoneBeRemovedFromGroup != null)
            {
                this.SomeoneBeRemovedFromGroup.Invoke(groupID, members, operatorID);
            }

            // GroupDestroyed is raised last, after SomeoneBeRemovedFromGroup, so handlers see the
            // removal before the destruction.
            if (clearTag)
            {
                if (this.GroupDestroyed != null)
                {
                    this.GroupDestroyed.Invoke(groupID);
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<string> GetGroupMembers(string groupID)
        {
            // Returns whatever the store gives back; callers in this class treat null as a missing
            // group.
            List<string> list = this.groupStore.GetMembers(groupID);
            return list;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<string> GetGroupmates(string userID)
        {
            // Returns the store's groupmate list for the user, the same list used for presence
            // notices and the online-groupmates query.
            List<string> list = this.groupStore.GetGroupmates(userID);
            return list;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<string> GetGroupList()
        {
            // Returns the store's group list unchanged.
            return this.groupStore.GetGroupList();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetGroupActionType(string groupID, bool persist)
        {
            // Only passes the flag and group ID on to the store.
            this.groupStore.SetGroupActionType(groupID, persist);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PresetGroup(string groupID, List<string> members)
        {
            // Passes straight to the store. No notices or events are raised, unlike PullIntoGroup.
            this.groupStore.PresetGroup(groupID, members);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<string> GetUserGroups(string userID)
        {
            // Unlike the GetMyGroups request branch, the GroupListProvider list is not appended
            // here.
            List<string> list = this.groupStore.GetGroupsOfMember(userID);
            return list;
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Broadcast(string groupID, int informationType, byte[] content, string tag)
        {
            List<string> groupmateIDs = this.groupStore.GetMembers(groupID);
            // A missing or empty group is a silent no-op: nothing is built or sent.
            if (groupmateIDs == null || groupmateIDs.Count <= 0)
            {
                return;
            }
            ESPlus.Application.DynamicGroup.BroadcastContract2 broadcastContract = new ESPlus.Application.DynamicGroup.BroadcastContract2(groupID, informationType, content, tag);
            // One broadcast message goes to the whole member list through the list overload of
            // SendMessage. No sender is excluded, and BroadcastReceived is not raised on this
            // path.
            MessageModels.Message utility = this.messageFactory.CreateMessage(EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(2714), this.messageTypes.Broadcast, broadcastContract);

            this.messageSender.SendMessage(true, utility, groupmateIDs, 
                SelneVex.ActionTypeOnChannelIsBusy.Continue);
        }
    }
}
