/*
 * Display sink for logged-in devices keyed by loginID: add with client type and address, note
 * message types sent or received, remove with a cause.
 */
namespace SelneVex.Server.UserManagement
{    
    public interface ILoginDeviceDisplayer
    {       
        void ClearAll();
        void AddLoginDevice(string loginID, ClientType clientType, string userAddress);
        void OnMessageSent(string loginID, int messageType);
        void OnMessageReceived(string loginID, int messageType);
        void RemoveLoginDevice(string loginID, string cause);
    }   
}
