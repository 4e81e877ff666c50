/*
 * Serves user-session, platform-user and server-registry calls by handing each request to the
 * attached rapid passive engine's CustomizeOutter, with a distinct integer code per operation.
 * Queries wait for a byte reply and decode it, while sends get no answer. Arguments go out either
 * as UTF-8 strings or serialized with CompactPropertySerializer, and replies are read the same
 * way. AttachEngine must be called before any other member, because every call goes through the
 * engine. Connect and disconnect events are raised by internal methods, and the server-notified
 * handler list is updated without locks.
 */
namespace UserSessions2;

using ESBasic;

using SelneVex.Server.UserManagement;
using ESPlatform.Core;

using ESPlus.Rapid;
using ESPlus.Serialization;

using Server.Registry;

using System;
using System.Collections.Generic;
using System.Text;

class RapidUserManager : IUserSessionEvents, IPlatformUserManager, IServerRegistry {
    IRapidPassiveEngine rapidPassiveEngine;
    public void AttachEngine(IRapidPassiveEngine engine) => this.rapidPassiveEngine = engine;

    public event CbGeneric<string, string> UserDisconnected;
    public event CbGeneric<string, string> UserConnected;

    internal void RaiseUserDisconnected(string userID, string serverID) {
        // The loop runs at most once: it breaks without raising when there are no subscribers, and
        // breaks right after raising otherwise.
        while (true) {
            if (this.UserDisconnected == null) {
                break;
            }

            this.UserDisconnected(userID, serverID);
            break;
        }
    }

    internal void RaiseUserConnected(string userID, string serverID) {
        while (true) {
            if (this.UserConnected == null) {
                break;
            }

            this.UserConnected(userID, serverID);
            break;
        }
    }

    public int UserCount {
        get {
            // A null payload is sent, because the query needs no argument.
            byte[] bytes = rapidPassiveEngine.CustomizeOutter.Query(115, null);

            // The first four bytes of the reply are read as an Int32 in the machine's byte order,
            // so the reply must hold at least four bytes.
            return BitConverter.ToInt32(bytes, 0);
        }
    }

    /// <summary>
    /// Holds the combined handlers, and is changed only through the compare-and-swap loops below.
    /// </summary>
    CbGeneric<string> serverNotified;

    public void AddServerNotified(CbGeneric<string> handler) {
        var cbGeneric = serverNotified;
        var cbGeneric2 = default(CbGeneric<string>);
        while (true) {
            cbGeneric2 = cbGeneric;
            // Combining with a null snapshot just yields the handler itself.
            var source = (CbGeneric<string>)Delegate.Combine(cbGeneric2, handler);
            // If another thread replaced the field after the snapshot, CompareExchange returns
            // that newer value, and the loop retries with it.
            cbGeneric = System.Threading.Interlocked.CompareExchange(ref serverNotified, source, cbGeneric2);
            if ((object)cbGeneric != (object)cbGeneric2) continue;

            break;
        }
    }

    public void RemoveServerNotified(CbGeneric<string> handler) {
        var cbGeneric = serverNotified;
        var cbGeneric2 = default(CbGeneric<string>);
        while (true) {
            cbGeneric2 = cbGeneric;
            // Delegate.Remove takes out the last occurrence of the handler, and leaves the list
            // unchanged if the handler is absent.
            var source = (CbGeneric<string>)Delegate.Remove(cbGeneric2, handler);
            cbGeneric = System.Threading.Interlocked.CompareExchange(ref serverNotified, source, cbGeneric2);
            if ((object)cbGeneric != (object)cbGeneric2) continue;

            break;
        }
    }

    public AcmsBaseInfo GetBaseInfo() {
        byte[] bytes = this.rapidPassiveEngine.CustomizeOutter.Query(101, null);

        // The reply is decoded from offset 0, so it must consist only of the serialized object.
        return CompactPropertySerializer.Default.Deserialize<AcmsBaseInfo>(bytes, 0);
    }

    public List<String> GetOnlineUserList() {
        byte[] bytes = this.rapidPassiveEngine.CustomizeOutter.Query(111, null);

        return CompactPropertySerializer.Default.Deserialize<List<string>>(bytes, 0);
    }

    public UserData GetUserData(String userID) {
        // GetBytes throws on a null userID before anything is sent.
        byte[] userData = Encoding.UTF8.GetBytes(userID);

        byte[] bytes = this.rapidPassiveEngine.CustomizeOutter.Query(112, userData);

        return CompactPropertySerializer.Default.Deserialize<UserData>(bytes, 0);
    }

    public bool IsServerOnline(String serverID) {
        byte[] serverIdArray = Encoding.UTF8.GetBytes(serverID);

        byte[] bytes = this.rapidPassiveEngine.CustomizeOutter.Query(102, serverIdArray);

        // The reply's first byte is read directly, and any nonzero value means online.
        // IsUserOnLine instead decodes its reply with the serializer.
        bool result = BitConverter.ToBoolean(bytes, 0);

        return result;
    }

    public bool IsUserOnLine(string userID) {
        byte[] userArray = Encoding.UTF8.GetBytes(userID);

        byte[] bytes = this.rapidPassiveEngine.CustomizeOutter.Query(113, userArray);

        return CompactPropertySerializer.Default.Deserialize<bool>(bytes, 0);
    }

    public void RegisterServer(ApplicationServerInfo contract) {
        // The whole contract object is serialized, while the other server calls send only the ID
        // as UTF-8.
        byte[] serverInfoArray = CompactPropertySerializer.Default.Serialize<ApplicationServerInfo>(contract);

        this.rapidPassiveEngine.CustomizeOutter.Send(103, serverInfoArray);
    }

    public void RecordLoginDevice(LoginDeviceData contract) {
        byte[] contractArray = CompactPropertySerializer.Default.Serialize<LoginDeviceData>(contract);

        this.rapidPassiveEngine.CustomizeOutter.Send(104, contractArray);
    }

    public void RecordLoginDevice(List<LoginDeviceData> list) {
        byte[] listArray = CompactPropertySerializer.Default.Serialize<List<LoginDeviceData>>(list);

        this.rapidPassiveEngine.CustomizeOutter.Send(105, listArray);
    }

    public List<string> SelectOnlineUserFrom(IEnumerable<string> userIDs) {
        // The IDs are copied into a List, because the payload is serialized as List<string>; the
        // reply holds the online subset.
        byte[] contractArray = CompactPropertySerializer.Default.Serialize<List<string>>(new List<string>(userIDs));

        byte[] bytes = this.rapidPassiveEngine.CustomizeOutter.Query(114, contractArray);

        return CompactPropertySerializer.Default.Deserialize<List<string>>(bytes, 0);
    }

    public void SetP2PAddress(string loginID, P2PAddress address) {
        // The login ID and address are packed into one contract, so they travel as a single
        // payload.
        UserAddressContract contract = new UserAddressContract();

        contract.LoginID = loginID;

        contract.Address = address;

        byte[] contractArray = CompactPropertySerializer.Default.Serialize<UserAddressContract>(contract);

        this.rapidPassiveEngine.CustomizeOutter.Send(106, contractArray);
    }

    public void SendRawData(string loginID, byte[] tag) {
        // The raw tag bytes are carried inside the serialized contract next to the user ID, not
        // sent on their own.
        UserTagContract contract = new UserTagContract();

        contract.UserID = loginID;

        contract.Tag = tag;

        byte[] contractArray = CompactPropertySerializer.Default.Serialize<UserTagContract>(contract);

        this.rapidPassiveEngine.CustomizeOutter.Send(107, contractArray);
    }

    public void UnregisterServer(string serverID) {
        byte[] serverIdArray = Encoding.UTF8.GetBytes(serverID);

        this.rapidPassiveEngine.CustomizeOutter.Send(108, serverIdArray);
    }

    public void DisconnectUser(string userID) {
        byte[] userIdArray = Encoding.UTF8.GetBytes(userID);

        this.rapidPassiveEngine.CustomizeOutter.Send(109, userIdArray);
    }

    public List<string> GetUserGroups(string keyWords) {
        // The keywords are sent as UTF-8, and the reply decodes to a list of strings.
        byte[] keyWordsArray = Encoding.UTF8.GetBytes(keyWords);

        byte[] bytes = this.rapidPassiveEngine.CustomizeOutter.Query(117, keyWordsArray);

        return CompactPropertySerializer.Default.Deserialize<List<string>>(bytes, 0);
    }
}
