/*
 * Handles incoming messages whose type belongs to a configured set, choosing a branch by comparing
 * the header's priority with each type constant of that set. Its collaborators come in through
 * setter methods rather than a constructor. The type set, the ContractFactory, the MessageChannel
 * and the status reporter must therefore be set before CanProcess or ProcessMessage runs. Ping
 * requests are answered over the server channel, and call and status notices become local
 * registrations or client callbacks.
 */
using System;
using System.Linq;
using ESPlus.Application.Basic;
using ESPlus;
using SelneVex;
using Dispatch2;
using PeerTransport;
using Monitoring;
using ClientMessaging;
using RoomMessaging;
using Sinks;
using Messages;
using Messaging.Protocol;
using Routing;
using Callbacks;

namespace RoomMessaging
{
    class BasicRoomHandler : ControllerBase
    {
        private BasicMessageTypeRoom messageTypeRoom;
        public BasicMessageTypeRoom GetMessageTypeRoom(){
				return messageTypeRoom;
			}public void SetMessageTypeRoom(BasicMessageTypeRoom room){
				messageTypeRoom=room;
			}

        private ContractFactory messageSerializer;
        /// <summary>
        /// Supplies the ContractFactory that ProcessMessage uses both to read incoming contracts
        /// and to build outgoing acks.
        /// </summary>
        public void SetLocalIdentity(ContractFactory serializer){
				messageSerializer=serializer;
			}

        private MessageChannel serverSender;
        public void SetChannel(MessageChannel sender){
				serverSender=sender;
			}

        private ConnectionStatusReporter endpointProvider;
        public void SetEngine(ConnectionStatusReporter provider){
				endpointProvider=provider;
			}

        private BasicOutterClient clientStateHandler;
        internal void SetBasicOutter(BasicOutterClient handler){
				clientStateHandler=handler;
			}

        /// <summary>
        /// 是否可处理
        /// </summary>
        public bool CanProcess(int messageType)
        {
            // Fails on null if SetMessageTypeRoom was never called.
            return messageTypeRoom.Contains(messageType);
        }

        /// <summary>
        /// 处理消息。
        /// </summary>
        public Message ProcessMessage(Message message)
        {
            // Each branch compares the header's priority against one type constant, so at most one
            // branch runs. A type that matches none of them falls through with nothing done.
            if (message.GetHeader().GetPriority() == messageTypeRoom.PingByP2PChannel)
            {
                //PingByP2PChannel
                IClientMessage pingAck = messageSerializer.EncryptPayload(message.GetHeader());
                // The ack is built from the incoming header through EncryptPayload, and then only
                // its priority is switched to PingAck. No body contract is attached.
                pingAck.SetPriority(messageTypeRoom.PingAck);
                Message ackMessage = messageSerializer.CreateMessage<InviteRequestContract>(pingAck, null);
                serverSender.SendToServer(ackMessage, true, ActionTypeOnChannelIsBusy.Continue);
            }
            else if (message.GetHeader().GetPriority() == messageTypeRoom.PingByServer)
            {
                //PingByServer
                IClientMessage pingAck = messageSerializer.EncryptPayload(message.GetHeader());
                pingAck.SetPriority(messageTypeRoom.PingAck);
                Message ackMessage = messageSerializer.CreateMessage<InviteRequestContract>(pingAck, null);
                serverSender.SendToServer(ackMessage, true, ActionTypeOnChannelIsBusy.Continue);
            }
            else if (message.GetHeader().GetPriority() == messageTypeRoom.CallClient)
            {
                //CallClient
                CallClientContract info = messageSerializer.ReadMessage<CallClientContract>(message);//主叫
                CallbackRegistry callInfo = new CallbackRegistry();
                // The caller's instance ID is registered against the server's IP address and port,
                // as reported by the status reporter.
                callInfo.Register(info.InstanceID, endpointProvider.GetServerAddress().IPAddress, endpointProvider.GetServerAddress().Port);
            }
            else if (message.GetHeader().GetPriority() == messageTypeRoom.DeviceOnOfflineNotify)
            {
                //设备上线下线
                var info = messageSerializer.ReadMessage<DeviceOnOfflineContract>(message);
                // Relies on SetBasicOutter having been called. Otherwise every device,
                // kick-out and push-out notice fails on null.
                clientStateHandler.RaiseDeviceStatusChanged(info.ClientType, info.Online);
            }
            else if (message.GetHeader().GetPriority() == messageTypeRoom.BeingKickedOutNotify)
            {
                //BeingKickedOutNotify
                clientStateHandler.InvokeKickOutCallbacks();
            }
            else if (message.GetHeader().GetPriority() == messageTypeRoom.BeingPushedOutNotify)
            {
            //BeingPushedOutNotify
			clientStateHandler.InvokePushOutCallbacks();
            }
            // Returns null in every case, so any reply goes out through the server channel rather
            // than back to the caller of this method.
            return null;
        }
    }
}
