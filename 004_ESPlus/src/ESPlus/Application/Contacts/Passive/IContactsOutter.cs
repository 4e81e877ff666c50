using System.Collections.Generic;
using ESBasic;
using SelneVex;

namespace ESPlus.Application.Contacts.Passive
{
    /// <summary>
    /// The client's contacts events and calls, reached through IRapidPassiveEngine.ContactsOutter.
    /// </summary>
    public interface IContactsOutter
    {
        event CbGeneric<string, ClientType> ContactsDeviceConnected;
        event CbGeneric<string, ClientType> ContactsDeviceDisconnected;
        event CbGeneric<string> ContactsOffline;
        event CbGeneric<string, ClientType, string, int, byte[], string> BroadcastReceived;

        List<string> GetAllOnlineContacts();
        List<string> GetContacts();
        Groupmates GetGroupMembers(string groupID);
        void Broadcast(string groupID, int type, byte[] data, string requestID, ActionTypeOnChannelIsBusy actionType);
        void BroadcastBlob(string groupID, int type, byte[] data, string requestID, int fragmentSize);
        void BroadcastBlob(string groupID, int type, byte[] data, string requestID, int fragmentSize, ResultHandler handler, object userState);
    }
}
