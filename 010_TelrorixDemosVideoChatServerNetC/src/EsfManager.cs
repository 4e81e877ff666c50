/*
 * Writes signalling-engine events to the console: each user connecting, each disconnecting with
 * its reason, and each incoming message with its sender and numeric type. The constructor is the
 * only wiring point and attaches every handler to the engine it is given, so that engine's
 * UserManager and ContactsController must already exist.
 */
using SelneVex.Server.UserManagement;
using ESPlus.Application.Contacts.Server;
using System;

namespace Telrorix.Demos.VideoChat.Server.NetCore
{
    class EsfManager
    {
        private ESPlus.Rapid.IRapidServerEngine rapidServerEngine;

        /// <summary>
        /// Program calls this after RapidServerEngine.Initialize and discards the reference; the
        /// event subscriptions keep this object reachable.
        /// </summary>
        public EsfManager(ESPlus.Rapid.IRapidServerEngine engine)
        {
            this.rapidServerEngine = engine;

            this.rapidServerEngine.MessageReceived += RapidServerEngine_MessageReceived;
            this.rapidServerEngine.UserManager.SomeOneConnected += UserManager_SomeOneConnected;
            this.rapidServerEngine.UserManager.SomeOneDisconnected += UserManager_SomeOneDisconnected;
            this.rapidServerEngine.ContactsController.BroadcastReceived += ContactsController_BroadcastReceived;
        }

        private void UserManager_SomeOneDisconnected(UserData userData, SelneVex.Server.DisconnectedType disconnectedType)
        {
            System.Console.WriteLine(userData.UserID + "断开连接！  原因：" + disconnectedType.ToString());
        }

        private void UserManager_SomeOneConnected(UserData userData)
        {
            System.Console.WriteLine(userData.UserID + "已连接！");
        }

        private void ContactsController_BroadcastReceived(string broadcasterID, string groupID, int broadcastType, byte[] broadcastContent, string tag)
        {
            
        }

        /// <summary>
        /// Only the sender and informationType fill the {0} and {1} placeholders; the info bytes
        /// and tag are not used.
        /// </summary>
        private void RapidServerEngine_MessageReceived(string sourceUserID, SelneVex.ClientType clientType, int informationType, byte[] info, string tag)
        {
            System.Console.WriteLine(string.Format("收到{0}发送的{1}消息", sourceUserID, informationType));
        }
    }
}
