using SelneVex;
using ESPlus.FileTransceiver;

namespace FileSendingPlans
{
    /// <summary>
    /// Gives the package size and the pause between packages for a file sent to the device of a
    /// user.
    /// </summary>
    internal interface IFileSendingPlanner
    {
        SendingFileParas PlanFileSending(string userID, ClientType clientType);
    }
}
