/*
 * Keeps dynamic groups of users in a GroupStore and keeps their members informed of every change.
 * ProcessMessage handles client requests by matching the header's GetPriority value against the
 * codes in the DynamicGroupMessageTypeRoom, and the public methods let server code run the same
 * operations directly. Each operation updates the store first. It then builds a single
 * notification through the ContractFactory and sends it to each recipient through the
 * IMessageSender, resetting the receiver name on that same message object before each send.
 * SubscribeUserEvents hooks platform connect and disconnect events, which announce users to their
 * groupmates and can drop them from groups. The room, factory, sender and platform user manager
 * must be set before messages are processed or events are subscribed, because the code uses them
 * without null checks.
 */
using ESPlus.Application.DynamicGroup;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ESBasic;
using ESPlus.Application.DynamicGroup.Server;
using SelneVex.Server;
using SelneVex.Server.UserManagement;
using SelneVex;
using ESBasic.Loggers;
using ESBasic.Helpers;
using ESBasic.Collections;
using Sinks;
using Dispatch2;
using Messages;
using Messaging.Protocol;
using Messaging.Sending;

namespace DynamicGroupControllers
{
    /// <summary>
    /// 动态组控制器
    /// </summary>
    internal class DynamicGroupController : ControllerBase, IDynamicGroupController
    {
        /// <summary>
        /// Holds group membership and tags for every handler here. Its return flags (group created,
        /// group destroyed) decide which events fire after notices go out.
        /// </summary>
        GroupStore groupStore = new GroupStore();
        ContractFactory contractFactory;
        /// <summary>
        /// Supplies the request codes matched in ProcessMessage, the notification codes stamped on
        /// outgoing messages, and the membership test used by CanProcess.
        /// </summary>
        DynamicGroupMessageTypeRoom messageTypeRoom; 
        IPlatformUserManager platformUserManager;
        IMessageSender channelManager;
        /// <summary>
        /// Optional. When it is set, GetMyGroups appends the groups it reports to those found in
        /// the store.
        /// </summary>
        IUserSessionEvents memberFilter;
        /// <summary>
        /// Starts as a no-op logger, and SetLogger swaps a null argument for another no-op logger,
        /// so the catch in CreateNCastGroup can log without a null check.
        /// </summary>
        IAgileLogger logger = new EmptyAgileLogger();
        IUserManager userManager;

        #region 事件及属性
        /// <summary>
        /// Raised when a self-join reports a new group, or when PullIntoGroup's AddMembers reports
        /// one. In both cases it fires after the store has changed.
        /// </summary>
        public event CbGeneric<string> GroupCreated;
        public event CbGeneric<string> GroupDestroyed;
        public event CbGeneric<string, string> SomeoneJoinGroup;
        public event CbGeneric<string, string> SomeoneQuitGroup;
        public event CbGeneric<string, List<string>, string> SomeoneBePulledIntoGroup;
        public event CbGeneric<string, List<string>, string> SomeoneBeRemovedFromGroup;
        /// <summary>
        /// Arguments are sender, group ID, information type, content and tag. It fires only for
        /// client broadcasts going through ProcessMessage, not for the public Broadcast method.
        /// </summary>
        public event CbGeneric<string, string, int, byte[], string> BroadcastReceived;
        public event CbGeneric<string, string, string> GroupTagChanged;
        public void SetMessageTypeRoom(DynamicGroupMessageTypeRoom room) { this.messageTypeRoom = room; }
        public void SetContractFactory(ContractFactory contractFactory) { this.contractFactory = contractFactory; }
        public void SetUserManager(IUserManager userManager) { this.userManager = userManager; }
        public void SetPlatformUserManager(IPlatformUserManager userManager) { this.platformUserManager = userManager; }
        public IMessageSender GetChannel() { return this.channelManager; }
        public void SetChannel(IMessageSender channelManager) { this.channelManager = channelManager; }
        public void SetMemberFilter(IUserSessionEvents memberFilter) { this.memberFilter = memberFilter; }
        public void SetLogger(IAgileLogger logger) { this.logger = logger ?? new EmptyAgileLogger(); }
        #endregion

        /// <summary>
        /// Requires SetPlatformUserManager to have been called. Each call adds the handlers again,
        /// so calling it twice would send every connect and disconnect notice twice.
        /// </summary>
        public void SubscribeUserEvents()
        {
            this.platformUserManager.UserDisconnected += this.platformUserManager_OnUserDisconnected;
            this.platformUserManager.UserConnected += this.platformUserManager_OnUserConnected;
        }

        #region 处理登录、登出
        /// <summary>
        /// Tells each groupmate of a newly connected user that the user is online; the domain
        /// argument is not used. One GroupmateOnlineNotify message is built and only its receiver
        /// name changes per groupmate.
        /// </summary>
        void platformUserManager_OnUserConnected(string user, string domain)
        {
            List<string> gtoupmates = this.groupStore.GetGroupmates(user);
            MessageObject message = this.contractFactory.CreateMessage<UserContract>(Encoding.Default.GetString(new byte[] { 232, 170 }), this.messageTypeRoom.GroupmateOnlineNotify, new UserContract(user));
            foreach (string groupmate in gtoupmates)
            {
                // The groupmate list is checked for the user's own ID, which is skipped so the
                // user is not told about themselves.
                if (groupmate == user)
                {
                    continue;
                }
                message.GetHeader().SetReceiverName(groupmate);
                this.channelManager.SendMessage(true, message, ActionTypeOnChannelIsBusy.Continue);
            }
        }

        /// <summary>
        /// First announces the user as offline to all groupmates. Then, for each group flagged
        /// quit-on-offline, it removes the user, notifies the remaining members, and raises
        /// SomeoneQuitGroup, plus GroupDestroyed when the store reports the group gone. Groups
        /// without the flag keep the user as a member.
        /// </summary>
        void platformUserManager_OnUserDisconnected(string user, string domain)
        {
            List<string> gtoupmates = this.groupStore.GetGroupmates(user);
            MessageObject message = this.contractFactory.CreateMessage<UserContract>(Encoding.Default.GetString(new byte[] { 232, 170 }), this.messageTypeRoom.GroupmateOfflineNotify, new UserContract(user));
            foreach (string groupmate in gtoupmates)
            {
                if (groupmate == user)
                {
                    continue;
                }
                message.GetHeader().SetReceiverName(groupmate);
                this.channelManager.SendMessage(true, message, ActionTypeOnChannelIsBusy.Continue);
            }

            // The group list is read once, before any QuitGroup call, so the loop walks the user's
            // memberships as they stood at disconnect.
            List<string> groups = this.groupStore.GetGroupsOfMember(user);
            foreach (string groupID in groups)
            {
                if (this.groupStore.IsQuitOnOffline(groupID))
                {
                    bool groupDestroyed = this.groupStore.QuitGroup(groupID, user);
                    // Members are read after quitting, so the list holds only those who remain.
                    // For example, if a leaves {a,b}, only b is told. If a leaves {a}, the list is
                    // empty or null and no notice is sent, but the events still fire.
                    List<string> members = this.groupStore.GetMembers(groupID);
                    if (members != null && members.Count > 0)
                    {
                        MessageObject message2 = this.contractFactory.CreateMessage<GroupNotifyContract>(Encoding.Default.GetString(new byte[] { 232, 170 }), this.messageTypeRoom.SomeoneQuitGroupNotify, new GroupNotifyContract(groupID, user));
                        foreach (string member in members)
                        {
                            if (member == user)
                            {
                                continue;
                            }
                            message2.GetHeader().SetReceiverName(member);
                            this.channelManager.SendMessage(true, message2, ActionTypeOnChannelIsBusy.Continue);
                        }
                    }
                    if (this.SomeoneQuitGroup != null)
                    {
                        this.SomeoneQuitGroup(groupID, user);
                    }
                    if (groupDestroyed && this.GroupDestroyed != null)
                    {
                        this.GroupDestroyed(groupID);
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// 是否处理此消息
        /// </summary>
        public bool CanProcess(int messageType)
        {
            // True for any code in the room, including notification codes; ProcessMessage returns
            // null for codes it has no branch for.
            return this.messageTypeRoom.Contains(messageType);
        }

        #region 服务端消息处理
        /// <summary>
        /// 通知加入者及组员
        /// </summary> 
        void CreateNCastGroup(MessageObject request, GroupEntry group, bool isSelfJoin)
        {
            // Runs on a pool thread started by the JoinGroup branch. The 500 ms pause therefore
            // delays only these notices, not the reply ProcessMessage has already returned.
            // Because nothing awaits the task, exceptions are logged here instead of being
            // rethrown.
            try
            {
                Thread.Sleep(500);
                // When the flag from GroupStore.JoinGroup is true, GroupCreated is raised before
                // any notice is sent.
                if (isSelfJoin)
                {
                    if (GroupCreated != null)
                    {
                        GroupCreated(group.GroupID);
                    }
                }
                IClientMessage requestHeader = request.GetHeader();
                //通知加入者
                MessageObject message = this.contractFactory.CreateMessage<GroupInfo>(Encoding.Default.GetString(new byte[] { 232, 170 }), this.messageTypeRoom.SelfJoinGroupNotify, group.ToGroupInfo());
                // Throughout this class, the request header's GetPayloadText value acts as the
                // requester's member ID; here it addresses the joiner.
                message.GetHeader().SetReceiverName(requestHeader.GetPayloadText());
                // The joiner's notice goes to their own client type through SendToClient, while
                // the other members are reached through SendMessage without a client type.
                this.channelManager.SendToClient(true, message, requestHeader.GetClientType(), ActionTypeOnChannelIsBusy.Continue);

                //通知此组成员
                List<string> members = group.Members.GetAll();
                if (members != null)
                {
                    MessageObject message2 = this.contractFactory.CreateMessage<GroupNotifyContract>(Encoding.Default.GetString(new byte[] { 232, 170 }), this.messageTypeRoom.SomeoneJoinGroupNotify, new GroupNotifyContract(group.GroupID, requestHeader.GetPayloadText()));
                    foreach (string m in members)
                    {
                        // The member list was read after the join, so it contains the joiner, who
                        // already received SelfJoinGroupNotify and is skipped here.
                        if (m == requestHeader.GetPayloadText())
                        {
                            continue;
                        }
                        message2.GetHeader().SetReceiverName(m);
                        this.channelManager.SendMessage(true, message2, ActionTypeOnChannelIsBusy.Continue);
                    }
                }

                if (this.SomeoneJoinGroup != null)
                {
                    this.SomeoneJoinGroup(group.GroupID, requestHeader.GetPayloadText());
                }
            }
            catch (Exception ee)
            {
                this.logger.Log(ee, "DynamicGroupController.CreateNCastGroup", ErrorLevel.Standard);
            }
        }

        /// <summary>
        /// Dispatches on header.GetPriority(). JoinGroup, GetGroupInfomation, GetMyGroups and
        /// GetOnlineGroupmates return a reply built on the header from EncryptPayload. The
        /// remaining branches send their own notices and return null, as does any code with no
        /// branch.
        /// </summary>
        public MessageObject ProcessMessage(MessageObject message)
        {
            IClientMessage header = message.GetHeader();

            if (header.GetPriority() == this.messageTypeRoom.JoinGroup)
            {
                #region  加入组，并通知
                IClientMessage responseHeader = this.contractFactory.EncryptPayload(header);
                GroupContract contract = this.contractFactory.ReadMessage<GroupContract>(message);
                GroupEntry group = this.groupStore.GetGroup(contract.GroupID);
                // When an existing member joins again, the current group info is returned without
                // touching the store, sending notices or raising events.
                if (group != null && group.Members.Contains(header.GetPayloadText()))
                {
                    return this.contractFactory.CreateMessage<GroupInfo>(responseHeader, group.ToGroupInfo());
                }

                bool isSelfJoin = this.groupStore.JoinGroup(contract.GroupID, header.GetPayloadText());
                // The group is read again after JoinGroup so that the reply and the background
                // notices both see membership that includes the joiner.
                GroupEntry joinedGroup = this.groupStore.GetGroup(contract.GroupID);
                // The task is not awaited, so the reply below is returned before any join notice
                // is sent.
                Task.Run(() => this.CreateNCastGroup(message, joinedGroup, isSelfJoin));
                return this.contractFactory.CreateMessage<GroupInfo>(responseHeader, joinedGroup.ToGroupInfo());
                #endregion
            }
            else if (header.GetPriority() == this.messageTypeRoom.QuitGroup)
            {
                GroupContract contract = this.contractFactory.ReadMessage<GroupContract>(message);
                string groupID = contract.GroupID;
                string quitter = header.GetPayloadText();
                // Members are read before QuitGroup, so the list still holds the quitter, who gets
                // the notice through SendToClient and is skipped in the loop.
                List<string> members = this.groupStore.GetMembers(groupID);
                bool groupDestroyed = this.groupStore.QuitGroup(groupID, quitter);//最后退出

                // One SomeoneQuitGroupNotify serves as both the quitter's confirmation and the
                // other members' notice; only its receiver name changes between sends.
                MessageObject message1 = this.contractFactory.CreateMessage<GroupNotifyContract>(Encoding.Default.GetString(new byte[] { 232, 170 }), this.messageTypeRoom.SomeoneQuitGroupNotify, new GroupNotifyContract(groupID, quitter));
                //确认退出者收到
                message1.GetHeader().SetReceiverName(quitter);
                this.channelManager.SendToClient(true, message1, header.GetClientType(), ActionTypeOnChannelIsBusy.Continue);

                #region 通知组员
                if (members != null)
                {
                    foreach (string member in members)
                    {
                        if (member == quitter)
                        {
                            continue;
                        }
                        message1.GetHeader().SetReceiverName(member);
                        this.channelManager.SendMessage(true, message1, ActionTypeOnChannelIsBusy.Continue);
                    }
                }
                #endregion
                #region 如果有事件，就触发
                if (this.SomeoneQuitGroup != null)
                {
                    this.SomeoneQuitGroup(groupID, quitter);
                }
                if (groupDestroyed)
                {
                    if (this.GroupDestroyed != null)
                    {
                        this.GroupDestroyed(groupID);
                    }
                }
                #endregion
                return null;
            }
            else if (header.GetPriority() == this.messageTypeRoom.RemoveFromGroup)
            {
                // The requesting user becomes the manager, so the removed members and the
                // remaining members are told who removed them, and the requester's client type is
                // passed along.
                RecruitOrFireContract contract = this.contractFactory.ReadMessage<RecruitOrFireContract>(message);
                this.RemoveFromGroup(contract.GroupID, contract.Members, header.GetPayloadText(), header.GetClientType());
                return null;
            }
            else if (header.GetPriority() == this.messageTypeRoom.PullIntoGroup)  
            {
                // Same path as the public PullIntoGroup, except the requester is recorded as the
                // manager in the notices and in the SomeoneBePulledIntoGroup event.
                RecruitOrFireContract contract = this.contractFactory.ReadMessage<RecruitOrFireContract>(message);
                this.PullIntoGroup(contract.GroupID, contract.Members, header.GetPayloadText(), header.GetClientType());
                return null;
            }
            else if (header.GetPriority() == this.messageTypeRoom.InviteJoinGroup)
            {
                // Invitations only notify the listed members with the group info and the inviter;
                // membership does not change. An unknown group ID is dropped without a reply.
                RecruitOrFireContract contract = this.contractFactory.ReadMessage<RecruitOrFireContract>(message);
                GroupEntry group = this.groupStore.GetGroup(contract.GroupID);
                if (group == null)
                {
                    return null;
                }
                MessageObject message2 = this.contractFactory.CreateMessage<GroupNotifyContract2>(Encoding.Default.GetString(new byte[] { 232, 170 }), this.messageTypeRoom.InvitedJoinGroupNotify, new GroupNotifyContract2(group.ToGroupInfo(), header.GetPayloadText()));
                foreach (string id in contract.Members)
                {
                    message2.GetHeader().SetReceiverName(id);
                    this.channelManager.SendMessage(true, message2, ActionTypeOnChannelIsBusy.Continue);
                }
                return null;
            }
            else if (header.GetPriority() == this.messageTypeRoom.GetGroupInfomation)
            {
                GroupContract contract = this.contractFactory.ReadMessage<GroupContract>(message);
                GroupEntry group = this.groupStore.GetGroup(contract.GroupID);
                IClientMessage responseHeader = this.contractFactory.EncryptPayload(header);
                // For an unknown group ID the reply still goes out, carrying a null GroupInfo.
                return this.contractFactory.CreateMessage<GroupInfo>(responseHeader, group?.ToGroupInfo());
            }
            else if (header.GetPriority() == this.messageTypeRoom.GetMyGroups)
            {
                List<string> groupIDList = this.groupStore.GetGroupsOfMember(header.GetPayloadText());
                if (this.memberFilter != null)
                {
                    // AddRange does not de-duplicate, so a group ID reported both by the store and
                    // by the filter appears twice in the reply.
                    List<string> attachedGroups = this.memberFilter.GetUserGroups(header.GetPayloadText());
                    groupIDList.AddRange(attachedGroups);
                }
                IClientMessage responseHeader = this.contractFactory.EncryptPayload(header);
                return this.contractFactory.CreateMessage<List<string>>(responseHeader, groupIDList);
            }
            else if (header.GetPriority() == this.messageTypeRoom.GetOnlineGroupmates)
            {
                List<string> groupmates = this.groupStore.GetGroupmates(header.GetPayloadText());
                // The store supplies every groupmate and the platform user manager narrows that
                // list to those currently online before it is returned.
                List<string> onlinegroupmates = this.platformUserManager.SelectOnlineUserFrom(groupmates);
                IClientMessage responseHeader = this.contractFactory.EncryptPayload(header);
                return this.contractFactory.CreateMessage<List<string>>(responseHeader, onlinegroupmates);
            }
            else if (header.GetPriority() == this.messageTypeRoom.SetGroupTag)
            {
                SetGroupTagContract contract = this.contractFactory.ReadMessage<SetGroupTagContract>(message);
                this.SetGroupTag(contract.GroupID, contract.Tag, header.GetPayloadText(), header.GetClientType());
                return null;
            }
            else if (header.GetPriority() == this.messageTypeRoom.Broadcast)
            {
                // The incoming message object is forwarded itself rather than rebuilt.
                // BroadcastReceived fires first, then the sender gets an echo on their client
                // type, then each other member receives it.
                BroadcastContract2 contract = this.contractFactory.ReadMessage<BroadcastContract2>(message);

                #region  通知系统组员
                if (this.BroadcastReceived != null)
                {
                    this.BroadcastReceived(header.GetPayloadText(), contract.GroupID, contract.InformationType, contract.Content, contract.Tag);
                }
                #endregion 
                //回发给发送者
                header.SetReceiverName(header.GetPayloadText());
                // Overwriting the receiver name on the request header changes the message being
                // sent, which is why it is reset before every send below.
                this.channelManager.SendToClient(true, message, header.GetClientType(), ActionTypeOnChannelIsBusy.Continue);
                #region 通知在线组员
                List<string> members = this.groupStore.GetMembers(contract.GroupID);
                // When the group is unknown and the member list is null, only the echo to the
                // sender is sent.
                if (members != null)
                {
                    foreach (string member in members)
                    {
                        if (member == header.GetPayloadText())
                        {
                            continue;
                        }
                        header.SetReceiverName(member);
                        this.channelManager.SendMessage(true, message, ActionTypeOnChannelIsBusy.Continue);
                    }
                }
                #endregion
                return null;
            }

            return null;
        }

        #endregion

        #region IDynamicGroupController 成员

        /// <summary>
        /// 设置组标签，会自动广播
        /// </summary>
        /// <param name="groupID"></param>
        /// <param name="tag"></param>
        public void SetGroupTag(string groupID, string tag)
        {
            // With a null manager, no confirmation send happens, every member gets the notice, and
            // GroupTagChanged receives null as the manager.
            this.SetGroupTag(groupID, tag, null, null);
        }
        /// <summary>
        /// An unknown group, which yields a null member list, returns before the tag is stored, so
        /// nothing is sent and no event fires.
        /// </summary>
        private void SetGroupTag(string groupID, string tag, string manager, ClientType? managerClientType)
        {
            List<string> grouopmates = this.groupStore.GetMembers(groupID);
            if (grouopmates == null)
            {
                return;
            }
            this.groupStore.SetGroupTag(groupID, tag);
            MessageObject message = this.contractFactory.CreateMessage<GroupTagChangedNotifyContract>(Encoding.Default.GetString(new byte[] { 232, 170 }), this.messageTypeRoom.GroupTagChangedNotify, new GroupTagChangedNotifyContract(groupID, tag, manager));
            //确认操作者收到
            if (manager != null)
            {
                // ProcessMessage passes the client type together with the manager; a non-null
                // manager without a client type would throw on .Value here.
                message.GetHeader().SetReceiverName(manager);
                this.channelManager.SendToClient(true, message, managerClientType.Value, ActionTypeOnChannelIsBusy.Continue);
            }
            foreach (string member in grouopmates)
            {
                // The manager, if also a member, already got the notice through SendToClient, so
                // SendMessage is skipped for them.
                if (member == manager) //操作者已经收到确认了
                {
                    continue;
                }
                //确认组员收到
                message.GetHeader().SetReceiverName(member);
                this.channelManager.SendMessage(true, message, ActionTypeOnChannelIsBusy.Continue);
            }
            if (this.GroupTagChanged != null)
            {
                this.GroupTagChanged(groupID, tag, manager);
            }
        }

        public void PullIntoGroup(string groupID, List<string> members)
        {
            this.PullIntoGroup(groupID, members, null, null);
        }
        /// <summary>
        /// For example, a pulls c into {a,b}: c gets PullIntoGroupNotify with the full group info,
        /// and a and b get SomeonePullIntoGroupNotify listing c, including manager a. Someone
        /// pulled in who was already a member gets both notices.
        /// </summary>
        private void PullIntoGroup(string groupID, List<string> members, string manager, ClientType? managerClientType)
        {
            // Current members are captured before AddMembers so that the "someone was pulled in"
            // notice reaches the prior members rather than the newcomers.
            List<string> ggroupmates = this.groupStore.GetMembers(groupID);
            bool newGroup = this.groupStore.AddMembers(groupID, members);
            // The group is read after AddMembers and used without a null check.
            GroupEntry group = this.groupStore.GetGroup(groupID);
            //通知新成员
            MessageObject message1 = this.contractFactory.CreateMessage<GroupNotifyContract2>(Encoding.Default.GetString(new byte[] { 232, 170 }), this.messageTypeRoom.PullIntoGroupNotify, new GroupNotifyContract2(group.ToGroupInfo(), manager));
            foreach (string member in members)
            { 
                message1.GetHeader().SetReceiverName(member);
                this.channelManager.SendMessage(true, message1, ActionTypeOnChannelIsBusy.Continue);
            }
            //通知原成员
            MessageObject message2 = this.contractFactory.CreateMessage<RecruitOrFireContract>(Encoding.Default.GetString(new byte[] { 232, 170 }), this.messageTypeRoom.SomeonePullIntoGroupNotify, new RecruitOrFireContract(groupID, members, manager));
            // A null prior-member list skips this step, leaving only the pulled-in members
            // notified.
            if (ggroupmates != null)
            {
                foreach (string member in ggroupmates)
                {
                    message2.GetHeader().SetReceiverName(member);
                    this.channelManager.SendMessage(true, message2, ActionTypeOnChannelIsBusy.Continue);
                }
            }
            // GroupCreated fires after both notices and before SomeoneBePulledIntoGroup.
            if (newGroup) //新建群组
            {
                if (this.GroupCreated != null)
                {
                    this.GroupCreated(groupID);
                }
            }
            if (this.SomeoneBePulledIntoGroup != null)
            {
                this.SomeoneBePulledIntoGroup(groupID, members, manager);
            }
        }

        public void RemoveFromGroup(string groupID, List<string> members)
        {
            this.RemoveFromGroup(groupID, members, null, null);
        }
        /// <summary>
        /// For example, a removes c from {a,b,c}: c gets RemoveFromGroupNotify naming a, then a and
        /// b get SomeoneRemoveFromGroupNotify. Afterwards SomeoneBeRemovedFromGroup fires, followed
        /// by GroupDestroyed when the store reports the group removed.
        /// </summary>
        private void RemoveFromGroup(string groupID, List<string> members, string manager, ClientType? managerClientType)
        {
            bool groupRemoved = this.groupStore.RemoveMembers(groupID, members);
            //通知被移除的成员
            MessageObject message1 = this.contractFactory.CreateMessage<GroupNotifyContract>(Encoding.Default.GetString(new byte[] { 232, 170 }), this.messageTypeRoom.RemoveFromGroupNotify, new GroupNotifyContract(groupID, manager));
            // Every listed ID is notified, whether or not it actually was a member.
            foreach (string member in members)
            { 
                message1.GetHeader().SetReceiverName(member);
                this.channelManager.SendMessage(true, message1, ActionTypeOnChannelIsBusy.Continue);
            }
            //通知在线成员
            MessageObject message2 = this.contractFactory.CreateMessage<RecruitOrFireContract>(Encoding.Default.GetString(new byte[] { 232, 170 }), this.messageTypeRoom.SomeoneRemoveFromGroupNotify, new RecruitOrFireContract(groupID, members, manager));
            // Remaining members are read after the removal, so removed members do not also receive
            // the "someone was removed" notice. A null list skips this step.
            List<string> onlineGroupmates = this.groupStore.GetMembers(groupID);
            if (onlineGroupmates != null)
            {
                foreach (string member in onlineGroupmates)
                { 
                    message2.GetHeader().SetReceiverName(member);
                    this.channelManager.SendMessage(true, message2, ActionTypeOnChannelIsBusy.Continue);
                }
            }

            if (this.SomeoneBeRemovedFromGroup != null)
            {
                this.SomeoneBeRemovedFromGroup(groupID, members, manager);
            }

            if (groupRemoved)
            {
                if (this.GroupDestroyed != null)
                {
                    this.GroupDestroyed(groupID);
                }
            }
        }

        /// <summary>
        /// 获取组
        /// </summary>
        public GroupInfo GetGroup(string groupID)
        {
            var group = this.groupStore.GetGroup(groupID);
            // Returns null for an unknown group ID instead of throwing.
            return group?.ToGroupInfo();
        }

        /// <summary>
        /// 获取某个成员的组成员列表
        /// </summary>
        public List<string> GetGroupmates(string member)
        {
            return this.groupStore.GetGroupmates(member);
        }

        public List<string> GetGroupList()
        {
            return this.groupStore.GetGroupList();
        }

        /// <summary>
        /// 设置组的动作类型
        /// </summary>
        public void SetGroupActionType(string member, bool executeImmediately)
        {
            // Passes straight to the store; this class does not read the setting itself, but the
            // store's quit-on-offline flag decides whether disconnects remove members.
            this.groupStore.SetGroupActionType(member, executeImmediately);
        }

        /// <summary>
        /// 预设组员
        /// </summary>
        public void PresetGroup(string member, List<string> members)
        {
            // Passes straight to the store without sending notices or raising events.
            this.groupStore.PresetGroup(member, members);
        }

        /// <summary>
        /// 查询某个成员所属的组
        /// </summary>
        public List<string> GetUserGroups(string member)
        {
            // Unlike GetMyGroups in ProcessMessage, groups from the member filter are not added
            // here.
            return this.groupStore.GetGroupsOfMember(member);
        }

        public string GetGroupTag(string groupName)
        {
            return this.groupStore.GetGroupTag(groupName);
        }

        /// <summary>
        /// Server-originated broadcast: there is no sender to skip, so every member, without
        /// exception, receives it. A null or empty member list sends nothing, and BroadcastReceived
        /// is not raised.
        /// </summary>
        public void Broadcast(string groupID, int messageType, byte[] content, string tag)
        {
            byte[] theContent = content;
            BroadcastContract2 message = new BroadcastContract2(groupID, messageType, theContent, tag);
            List<string> groupmates = this.groupStore.GetMembers(groupID);
            if (groupmates == null)
            {
                return;
            }
            if (groupmates.Count <= 0)
            {
                return;
            }
            // The contract is wrapped once and only its receiver name changes per member.
            MessageObject message2 = this.contractFactory.CreateMessage<BroadcastContract2>(Encoding.Default.GetString(new byte[] { 232, 170 }), this.messageTypeRoom.Broadcast, message);
            foreach (string member in groupmates)
            {
                message2.GetHeader().SetReceiverName(member);
                this.channelManager.SendMessage(true, message2, ActionTypeOnChannelIsBusy.Continue);
            }
        }

        #endregion
    }
}
