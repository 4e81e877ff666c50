/*
 * Routes contact-related messages to notifier events. The three setters supply the message type
 * table, the body decoder and the notifier, and they must be called before use. CanProcess checks
 * a message type against the table. ProcessMessage decodes the body of a matching message and
 * raises a connected, offline or broadcast event. Every path returns null, so no reply is sent.
 */
using System;
using System.Net.Sockets;
using PacketMessages;
using ESPlus.Rapid;
using ESPlus.Application.Basic;
using ESPlus.Application.Basic.Server;
using ESPlus.Application.Group.Server;
using ESPlus.FileTransceiver;
using ESPlus.Serialization;
using ESPlus.Application.Contacts.Client;

namespace ContactsHandling
{
    class DynamicGroupMessageHandler : MessageProcessing.HandlerBase
    {
        /// <summary>
        /// Router that assembles broadcast blob fragments; only the BroadcastBlob branch uses it.
        /// </summary>
        private MessageRouting.MessageRouter baseBoss;

        private ESPlus.Application.Contacts.ContactsMessageTypeRoom msgTypes;
        private ChannelMessages.MessageFactory serverMecManger;
        private ContactsBridge.ContactsService serverOperLogManger;

        public void SetMessageTypes(ESPlus.Application.Contacts.ContactsMessageTypeRoom a)//使用该ServerLogic的程序通过该方法传入MessageTypes
        {
            msgTypes = a;
        }



        public void SetMessageDeserializer(ChannelMessages.MessageFactory a)
        {
            serverMecManger = a;
        }

        public void SetContactsNotifier(ContactsBridge.ContactsService a)
        {
            serverOperLogManger = a;
        }

        /// <summary>
        /// With msgTypes unset this throws NullReferenceException, so SetMessageTypes has to come
        /// first.
        /// </summary>
        public bool CanProcess(int a)
        {
            return msgTypes.Contains(a);
        }
        /// <summary>
        /// The header type is tested against each known type in turn; a type that matches none of
        /// them falls through and is ignored.
        /// </summary>
        public Message ProcessMessage(Message message)
        {
            if (message.Header.MessageType == msgTypes.ContactsConnectedNotify)//联系人连接通知
            {
                var info = serverMecManger.CreateMessage<ESPlus.Application.Contacts.UserContract>(message);
                serverOperLogManger.RaiseContactsConnected(info.UserID);
                return null;
            }
            if (message.Header.MessageType == msgTypes.ContactsOfflineNotify)//联系人离线通知
            {
                var info = serverMecManger.CreateMessage<ESPlus.Application.Contacts.UserContract>(message);
                serverOperLogManger.RaiseContactsOffline(info.UserID);
                return null;
            }
            if (message.Header.MessageType == msgTypes.BroadcastBlob)
            {
                // A sender that the server reports as one of its own users becomes a null source,
                // so listeners get server broadcasts without a user ID.
                var sourceID = SelneVex.NetServer.IsServerUser(message.Header.UserID) ? null : message.Header.UserID;
                var info = serverMecManger.CreateMessage<ESPlus.Application.BlobFragmentContract>(message);

                // Each fragment is handed to the router along with its sender and destination. The
                // event fires only when a non-null assembled result comes back, whose content is
                // then unpacked into message and tag.
                var ss = baseBoss.AssembleBlob(message.Header.UserID, message.Header.DestUserID, info);
                if (ss != null)
                {
                    var bb = CompactPropertySerializer.Default.Deserialize<ESPlus.Application.BlobAndTagContract>(ss.Content, 0);
                    serverOperLogManger.RaiseBroadcastReceived(sourceID, message.Header.DestUserID, ss.InformationType, bb.Message, bb.Tag);
                }
                return null;
            }
            if (message.Header.MessageType == msgTypes.BroadcastByServer)
            {
                var info = serverMecManger.CreateMessage<ESPlus.Application.Contacts.BroadcastContract>(message);
                // When the sender equals a string read from embedded text, the source is passed on
                // as null.
                var sourceID = message.Header.UserID == EmbeddedTextCodec.EmbeddedTextLoader.ReadEmbeddedString(2714) ? null : message.Header.UserID;
                serverOperLogManger.RaiseBroadcastReceived(sourceID, info.GroupID, info.InformationType, info.Content, info.Tag);
                return null;
            }
            return null;
        }


    }
}
