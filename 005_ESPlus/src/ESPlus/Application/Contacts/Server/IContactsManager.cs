/*
 * Server contact lookups by user or group ID, plus a hook for when a user goes offline.
 */
namespace ESPlus.Application.Contacts.Server
{
    using System.Collections.Generic;

    public interface IContactsManager
    {
        void OnUserOffline(string userID);

        List<string> GetContacts(string userID);

        List<string> GetGroupMemberList(string groupID);
    }
}
