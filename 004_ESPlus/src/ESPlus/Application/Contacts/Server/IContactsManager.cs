/*
 * Contacts lookup by user or group ID, with a hook for a user going offline.
 */
using System.Collections.Generic;

namespace ESPlus.Application.Contacts.Server
{
    public interface IContactsManager
    {
        void OnUserOffline(string userID);
        List<string> GetContacts(string userID);
        List<string> GetGroupMemberList(string groupID);
    }
}
