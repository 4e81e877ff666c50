using System.IO;
using ESBasic;
using ESBasic.Loggers;
using SelneVex.Server;
using SelneVex.Server.UserManagement;

/// <summary>
/// The server's security log: one line for each user that connects or disconnects, written to a
/// file in the SecurityLog folder next to the program.
/// </summary>
internal class SecurityLogMonitor
{
    private IUserManager userManager;
    private ISecurityLogger securityLogger;

    public SecurityLogMonitor(IUserManager userManager)
    {
        this.userManager = userManager;
        this.securityLogger = new FileSecurityLogger(Path.Combine("SecurityLog", "SecurityLog.txt"));
        this.userManager.SomeOneConnected += new CbGeneric<UserData>(this.OnUserConnected);
        this.userManager.SomeOneDisconnected += new CbGeneric<UserData, DisconnectedType>(this.OnUserDisconnected);
    }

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

/// <summary>
/// Writes each security entry as one line of a file, through a FileAgileLogger.
/// </summary>
internal class FileSecurityLogger : ISecurityLogger
{
    private FileAgileLogger fileLogger;

    public FileSecurityLogger(string filePath)
    {
        this.fileLogger = new FileAgileLogger(filePath);
    }

    public void Log(string userID, string address, string msg, string comment)
    {
        this.fileLogger.LogWithTime(string.Format("{0} {1} {2} {3}", userID, address, msg, comment));
    }
}
