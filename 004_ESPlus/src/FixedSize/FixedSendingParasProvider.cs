/*
 * Gives every user and client type the same package size with a zero sending span.
 */
using SelneVex;
using ESPlus.FileTransceiver;
using FileSendingPlans;

namespace FixedSize
{
    internal class FixedSendingParasProvider : IFileSendingPlanner
    {
        /// <summary>
        /// Read on each planning call, so a later SetPackageSize change applies to the next plan.
        /// </summary>
        private int packageSize;

        public FixedSendingParasProvider(int packageSize)
        {
            this.packageSize = packageSize;
        }

        public int GetPackageSize()
        {
            return this.packageSize;
        }

        /// <summary>
        /// Stores the size without any range check; zero or negative values pass through unchanged.
        /// </summary>
        public void SetPackageSize(int size)
        {
            this.packageSize = size;
        }

        /// <summary>
        /// Same size for every user and client type.
        /// </summary>
        public SendingFileParas PlanFileSending(string userID, ClientType clientType)
        {
            return new SendingFileParas { FilePackageSize = this.packageSize, SendingSpanInMSecs = 0 };
        }
    }
}
