/*
 * Sends file packages for one project over a message channel. WritePackage wraps each package in a
 * message tagged with the project ID, the fixed message type and the caller's token, then hands it
 * to the channel. GetPendingCount reports the backlog straight from the status reporter. All
 * collaborators are fixed at construction.
 */
using ESPlus.FileTransceiver;
using PeerTransport;
using Dispatch2;
using Monitoring;
using Messages;
using FileHandling;

namespace PackageSending
{
    internal class FileSender : TransferHandlerBase
    {
        private string projectID;
        private MessageChannel messageChannel;
        private ContractFactory contractFactory;
        private int messageType;
        private ConnectionStatusReporter statusReporter;

        public FileSender(string projectID, int messageType, MessageChannel messageChannel, ContractFactory contractFactory, ConnectionStatusReporter statusReporter)
        {
            this.projectID = projectID;
            this.messageType = messageType;
            this.messageChannel = messageChannel;
            this.contractFactory = contractFactory;
            this.statusReporter = statusReporter;
        }

        public void WritePackage(string token, FilePackage filePackage)
        {
            // The same project ID and message type go into every package message; only the token
            // and payload change per call.
            OutObjectMessage outObjectMessage = this.contractFactory.CreateMessage<FilePackage>(this.projectID, this.messageType, filePackage, token);
            // Sends with false and the Continue busy-channel action, and returns nothing to the
            // caller.
            this.messageChannel.Send(outObjectMessage, false, SelneVex.ActionTypeOnChannelIsBusy.Continue);
        }

        public int GetPendingCount()
        {
            // Returns the status reporter's count unchanged.
            return this.statusReporter.GetPendingCount();
        }
    }
}
