/*
 * Turns incoming contacts messages into events on a PassiveContactsHandler. CanProcess tells
 * whether a type code belongs to the configured ContactsMessageTypeRoom. ProcessMessage compares
 * the header's GetPriority value with the room's codes in this order: offline, connected, server
 * broadcast, then blob broadcast. It reads the body with the ContractFactory and raises the
 * matching event. All three setters must run before either method, because both use the injected
 * objects without null checks.
 */
using System;
using System.Net.Sockets;
using System.Text;
using ESBasic;

using Messages;
using Dispatch2;
using ContactsPassiveHandlers;
using ESPlus.Serialization;
using ESPlus.Application;
using InformationServices;
using ContactMessageRouting;
using ResourceCipher;
using ESPlus.Application.Contacts;
using Sinks;

namespace ContactMessageRouting
{
    internal class RoomDispatcher : ControllerBase
    {
        /// <summary>
        /// There is one instance per dispatcher, and every blob fragment handled by this dispatcher
        /// goes through this same object.
        /// </summary>
        private InformationService informationService = new InformationService();
        private ContactsMessageTypeRoom messageTypeRoom;
        private ContractFactory messageParser;
        private PassiveContactsHandler clientNotifier;

        public void SetMessageTypeRoom(ContactsMessageTypeRoom a)
        {
            messageTypeRoom = a;
        }

        /// <summary>
        /// Stores the ContractFactory that ProcessMessage uses to read every message body.
        /// </summary>
        public void SetLocalIdentity(ContractFactory a)
        {
            messageParser = a;
        }

        public void SetContactsOutter(PassiveContactsHandler a)
        {
            clientNotifier = a;
        }

        /// <summary>
        /// True when a is one of the codes in messageTypeRoom; if SetMessageTypeRoom was never
        /// called, this throws NullReferenceException.
        /// </summary>
        public bool CanProcess(int a)
        {
            return messageTypeRoom.Contains(a);
        }

        /// <summary>
        /// Returns null in every branch because result is never assigned, so the only effect is the
        /// event raised on clientNotifier. A priority that matches none of the four codes raises
        /// nothing.
        /// </summary>
        public Message ProcessMessage(Message message)
        {
            Message result = null;
            bool connectedType;
            ESPlus.Application.Contacts.UserContract connectedContract;
            bool broadcastByServer;
            ESPlus.Application.Contacts.BroadcastContract broadcastContractByserver;
            bool offlineType;
            bool broadcastBlob;
            string sourceID;
            ESPlus.Application.BlobFragmentContract bfc;

            // Each matching branch returns at once, so if one value equals two room codes, the
            // earlier check wins.
            if (message.GetHeader().GetPriority() == messageTypeRoom.ContactsOfflineNotify)
            {
                offlineType = true;
            }
            else
            {
                offlineType = false;
            }

            if (offlineType)
            {
                ESPlus.Application.Contacts.UserContract userContractOffline = messageParser.ReadMessage<ESPlus.Application.Contacts.UserContract>(message);
                // The offline event passes AllClientType along with ClientType, while the
                // connected event passes only ClientType.
                clientNotifier.RaiseDeviceOffline(userContractOffline.UserID, userContractOffline.ClientType, userContractOffline.AllClientType);

                return result;
            }

            if (message.GetHeader().GetPriority() == messageTypeRoom.ContactsConnectedNotify)
            {
                connectedType = true;
            }
            else
            {
                connectedType = false;
            }


            if (connectedType)
            {
                connectedContract = messageParser.ReadMessage<ESPlus.Application.Contacts.UserContract>(message);
                clientNotifier.RaiseDeviceConnected(connectedContract.UserID, connectedContract.ClientType);

                return result;
            }

            if (message.GetHeader().GetPriority() == messageTypeRoom.BroadcastByServer)
            {
                broadcastByServer = true;
            }
            else
            {
                broadcastByServer = false;
            }


            if (broadcastByServer)
            {
                broadcastContractByserver = messageParser.ReadMessage<ESPlus.Application.Contacts.BroadcastContract>(message);

                string broadcasterID;
                // When the sender ID equals StringTable entry 2232, the event gets a null
                // broadcaster instead of the header's user ID.
                if (message.GetHeader().GetUserID() == ResourceCipher.StringTable.GetString(2232))
                {
                    broadcasterID = null;
                }
                else
                {
                    broadcasterID = message.GetHeader().GetUserID();
                }
                // GroupID, InformationType, Content and Tag come from the decoded
                // BroadcastContract, while the client type comes from the header.
                clientNotifier.RaiseBroadcastReceived(broadcasterID,
                    message.GetHeader().GetClientType(), broadcastContractByserver.GroupID, broadcastContractByserver.InformationType, broadcastContractByserver.Content, broadcastContractByserver.Tag);

                return result;
            }


            if (message.GetHeader().GetPriority() == messageTypeRoom.BroadcastBlob)
            {
                broadcastBlob = true;
            }
            else
            {
                broadcastBlob = false;
            }

            if (broadcastBlob)
            {
                bfc = messageParser.ReadMessage<ESPlus.Application.BlobFragmentContract>(message);
                // The fragment is filed under the header's sender and destination IDs. A null
                // result means no event is raised and the method falls through to return null.
                ESPlus.Application.Information information = informationService.AppendFragment(message.GetHeader().GetUserID(),
                    message.GetHeader().GetDestUserID(), bfc);

                string senderID;
                // This branch detects a server sender with SelneVex.NetServer.IsServerUser rather
                // than the string comparison used for server broadcasts; either way, the event
                // receives a null sender.
                if (SelneVex.NetServer.IsServerUser(message.GetHeader().GetUserID()))
                {
                    senderID = null;
                }
                else
                {
                    senderID = message.GetHeader().GetUserID();
                }
                sourceID = senderID;
                if (information != null)
                {
                    // The assembled Content is decoded from offset 0 into a BlobAndTagContract,
                    // whose Message and Tag become the event payload, with information.DestID
                    // passed as the group.
                    ESPlus.Application.BlobAndTagContract batContract = ESPlus.Serialization.CompactPropertySerializer.Default.Deserialize<ESPlus.Application.BlobAndTagContract>(information.Content, 0);
                    clientNotifier.RaiseBroadcastReceived(sourceID, message.GetHeader().GetClientType(), information.DestID, information.InformationType, batContract.Message, batContract.Tag);

                    return result;
                }
            }


            return result;
        }
    }
}
