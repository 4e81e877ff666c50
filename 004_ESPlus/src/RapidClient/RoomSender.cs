using Dispatch2;
using ESPlus.Application.DynamicGroup;
using GroupClient;
using Messages;
using Sinks;

namespace RapidClient
{
    /// <summary>
    /// Takes the dynamic-group notices and broadcasts the server pushes to the client and hands each
    /// to the dynamic-group outter, which updates its cache and raises the event. Nothing is
    /// answered.
    /// </summary>
    internal class RoomSender : ControllerBase
    {
        private DynamicGroupMessageTypeRoom messageTypeRoom;
        private ContractFactory contractFactory;
        private DynamicGroupOutterImpl dynamicGroupOutter;

        public void SetMessageTypeRoom(DynamicGroupMessageTypeRoom room)
        {
            this.messageTypeRoom = room;
        }

        public void SetLocalIdentity(ContractFactory factory)
        {
            this.contractFactory = factory;
        }

        public void SetDynamicGroupOutter(DynamicGroupOutterImpl outter)
        {
            this.dynamicGroupOutter = outter;
        }

        public bool CanProcess(int messageType)
        {
            return this.messageTypeRoom.Contains(messageType);
        }

        public Message ProcessMessage(Message message)
        {
            int messageType = message.GetHeader().GetPriority();
            if (messageType == this.messageTypeRoom.Broadcast)
            {
                BroadcastContract2 contract = this.contractFactory.ReadMessage<BroadcastContract2>(message);
                this.dynamicGroupOutter.RaiseBroadcastReceived(contract.GroupID, message.GetHeader().GetUserID(), contract.InformationType, contract.Content, contract.Tag);
            }
            else if (messageType == this.messageTypeRoom.InvitedJoinGroupNotify)
            {
                GroupNotifyContract2 contract = this.contractFactory.ReadMessage<GroupNotifyContract2>(message);
                this.dynamicGroupOutter.AddInvitedGroup(contract.GroupInformation, contract.UserID);
            }
            else if (messageType == this.messageTypeRoom.PullIntoGroupNotify)
            {
                GroupNotifyContract2 contract = this.contractFactory.ReadMessage<GroupNotifyContract2>(message);
                this.dynamicGroupOutter.HandleBePulledIntoGroup(contract.GroupInformation, contract.UserID);
            }
            else if (messageType == this.messageTypeRoom.RemoveFromGroupNotify)
            {
                GroupNotifyContract contract = this.contractFactory.ReadMessage<GroupNotifyContract>(message);
                this.dynamicGroupOutter.HandleBeRemovedFromGroup(contract.GroupID, contract.UserID);
            }
            else if (messageType == this.messageTypeRoom.SomeoneJoinGroupNotify)
            {
                GroupNotifyContract contract = this.contractFactory.ReadMessage<GroupNotifyContract>(message);
                this.dynamicGroupOutter.HandleSomeoneJoinGroup(contract.GroupID, contract.UserID);
            }
            else if (messageType == this.messageTypeRoom.SomeoneQuitGroupNotify)
            {
                GroupNotifyContract contract = this.contractFactory.ReadMessage<GroupNotifyContract>(message);
                this.dynamicGroupOutter.HandleSomeoneQuitGroup(contract.GroupID, contract.UserID);
            }
            else if (messageType == this.messageTypeRoom.SomeonePullIntoGroupNotify)
            {
                RecruitOrFireContract contract = this.contractFactory.ReadMessage<RecruitOrFireContract>(message);
                this.dynamicGroupOutter.HandleSomeonePulledIntoGroup(contract.GroupID, contract.Members, contract.OperatorID);
            }
            else if (messageType == this.messageTypeRoom.SomeoneRemoveFromGroupNotify)
            {
                RecruitOrFireContract contract = this.contractFactory.ReadMessage<RecruitOrFireContract>(message);
                this.dynamicGroupOutter.HandleSomeoneRemovedFromGroup(contract.GroupID, contract.Members, contract.OperatorID);
            }
            else if (messageType == this.messageTypeRoom.GroupTagChangedNotify)
            {
                GroupTagChangedNotifyContract contract = this.contractFactory.ReadMessage<GroupTagChangedNotifyContract>(message);
                this.dynamicGroupOutter.ApplyGroupTag(contract.GroupID, contract.Tag, contract.OperatorID);
            }
            else if (messageType == this.messageTypeRoom.GroupmateOnlineNotify)
            {
                this.dynamicGroupOutter.HandleGroupmateOnline(this.contractFactory.ReadMessage<UserContract>(message).UserID);
            }
            else if (messageType == this.messageTypeRoom.GroupmateOfflineNotify)
            {
                this.dynamicGroupOutter.HandleGroupmateOffline(this.contractFactory.ReadMessage<UserContract>(message).UserID);
            }
            return null;
        }
    }
}
