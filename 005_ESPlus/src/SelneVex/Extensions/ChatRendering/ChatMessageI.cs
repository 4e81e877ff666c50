/*
 * States of a file transfer shown in chat, and the buttons a file box offers.
 */
namespace SelneVex.Extensions.ChatRendering
{
    using ESPlus.FileTransceiver;

    public enum FileTransState { WaitAcceptOrReject, Trasnfering, Paused, Completed, Cancelled, Disruptted }

    public enum FileBoxButtonType { Open, OpenFolder, Accept, Cancel, Reject }
}
