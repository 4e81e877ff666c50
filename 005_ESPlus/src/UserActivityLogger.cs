using ESBasic.Loggers;
using SelneVex.Server;
using SelneVex.Server.UserManagement;

internal class UserActivityLogger
{
    private IUserManager userManager;
    private ISecurityLogger securityLogger;

    /// <summary>
    /// TimeLogon is logged under the ConnectedTimeSpan label.
    /// </summary>
    private void OnUserDisconnected(UserData userData, DisconnectedType disconnectedType)
    {
        this.securityLogger.Log(userData.UserID, userData.Address.ToString(), string.Format("Client Disconnected! DisconnectedType:{0} ", disconnectedType), string.Format("ConnectedTimeSpan:{0}", userData.TimeLogon));
    }
    private void OnUserConnected(UserData userData) 
    {
        this.securityLogger.Log(userData.UserID, userData.Address.ToString(), "Client Connected! ", "");
    }
}
