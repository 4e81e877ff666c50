/*
 * Display sink for users: add or remove them with details, note sent and received message types,
 * clear all.
 */
namespace SelneVex.Server.UserManagement
{
    public interface IUserDisplayer
    {
        void ClearAll();

        void AddUser(string userID, ClientType clientType, string userAddress);

        void OnMessageSent(string userID, int messageType);

        void OnMessageReceived(string userID, int messageType);

        void RemoveUser(string userID, string cause);
    }
}
