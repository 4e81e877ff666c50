namespace ESPlus.Application.Contacts.Passive
{
    /// <summary>
    /// The client's contacts calls, reached through IRapidPassiveEngine.ContactsOutter. No code
    /// in the tree calls a member of it through this interface.
    /// </summary>
    public interface IContactsOutter
    {
    }
}
