using ESBasic;

namespace ESPlus.Application.Contacts.Server
{
    /// <summary>
    /// The server's contacts service: whether contacts hear of each other's devices coming and
    /// going, and the broadcasts it relays.
    /// </summary>
    public interface IContactsController
    {
        bool ContactsConnectedNotifyEnabled { get; set; }
        bool ContactsDisconnectedNotifyEnabled { get; set; }

        /// <summary>
        /// broadcasterID, groupID, broadcastType, broadcastContent, tag.
        /// </summary>
        event CbGeneric<string, string, int, byte[], string> BroadcastReceived;
    }
}
