/*
 * Defines the client engine contract. Initialize takes a user ID, a password, a server IP and
 * port, and a custom handler, and returns a logon response. The engine exposes sub-controllers for
 * basic, custom, file, P2P, contact and dynamic-group work. It also exposes connection state,
 * timing and proxy settings, and events for connection rebuilds, interruptions, relogon and
 * received messages. Calls cover sending to a user or to a specific device, querying before logon,
 * and closing the engine or only its connection.
 */
using ESBasic;
using SelneVex;
using SelneVex.Engine.Tcp.Passive;
using ESPlus.Advanced;
using ESPlus.Application;
using ESPlus.Application.Basic;
using ESPlus.Application.Basic.Passive;
using ESPlus.Application.Contacts.Passive;
using ESPlus.Application.CustomizeInfo;
using ESPlus.Application.CustomizeInfo.Passive;
using ESPlus.Application.DynamicGroup.Passive;
using ESPlus.Application.FileTransfering.Passive;
using ESPlus.Application.P2PSession.Passive;

namespace ESPlus.Rapid
{
    public interface IRapidPassiveEngine : IRapidEngine
    {
        string CurrentUserID { get; }
        ClientType CurrentClientType { get; }
        /// <summary>
        /// 高级选项。
        /// </summary>
        AdvancedOptions Advanced { get; }
        bool IsClosed { get; }

        event CbGeneric ConnectionRebuildStart;
        event CbGeneric ConnectionInterrupted;
        event CbGeneric<LogonResponse> RelogonCompleted;
        /// <summary>
        /// The two received-message events order their first arguments differently: here the string
        /// comes before the ClientType, while EchoMessageReceived puts the ClientType first.
        /// </summary>
        event CbGeneric<string, ClientType, int, byte[], string> MessageReceived;
        event CbGeneric<ClientType, string, int, byte[], string> EchoMessageReceived;

        /// <summary>
        /// 服务器地址。
        /// </summary>
        AgileIPE ServerAddress { get; }
        bool Connected { get; }
        bool ChannelIsBusy { get; }
        string SystemToken { get; set; }
        int HeartBeatSpanInSecs { get; set; }
        int WaitResponseTimeoutInSecs { get; set; }
        Sock5ProxyInfo Sock5ProxyInfo { get; set; }
        AgileIPE P2PServerAddress { get; set; }
        bool AutoReconnect { get; set; }

        IBasicOutter BasicOutter { get; }
        ICustomizeOutter CustomizeOutter { get; }
        IFileOutter FileOutter { get; }
        IP2PController P2PController { get; }
        IContactsOutter ContactsOutter { get; }
        IDynamicGroupOutter DynamicGroupOutter { get; }

        /// <summary>
        /// toOtherClientOfMine defaults to false and observer defaults to null, so callers can omit
        /// both.
        /// </summary>
        void SendMessage(string targetUserID, int informationType, byte[] message, string tag, bool toOtherClientOfMine = false, IProgressObserver observer = null);
        void SendMessage(string targetUserID, int informationType, byte[] message, string tag, int fragmentSize, bool toOtherClientOfMine = false, IProgressObserver observer = null);
        /// <summary>
        /// This overload takes a ResultHandler and a handler tag in place of a progress observer.
        /// toOtherClientOfMine still defaults to false.
        /// </summary>
        void SendMessage(string targetUserID, int informationType, byte[] message, string tag, int fragmentSize, ResultHandler handler, object handlerTag, bool toOtherClientOfMine = false);
        void SendMessageToSpecialDevice(string targetUserID, ClientType targetType, int informationType, byte[] message, string tag);
        LogonResponse Initialize(string userID, string logonPassword, string serverIP, int serverPort, ICustomizeHandler customizeHandler);
        void Close();
        void CloseConnection(bool reconnectNow);
        string QueryBeforeLogin(string serverIP, int serverPort, int queryType, string query);
    }
}
