using System.Windows;

namespace SelneVex.Boost.NetworkDisk.Passive.WPF
{
    /// <summary>
    /// A control that hosts a FileTransfer panel: the panel shows and hides uIElement, lays its
    /// cards out against ActualWidth, reports each transfer's state and asks for the file list to
    /// be reloaded when a transfer completes.
    /// </summary>
    public interface IFileTransfer
    {
        UIElement uIElement { get; }

        Common helper { get; }

        double ActualWidth { get; }

        void FileTransferState(string msg);

        void RefreshFiles();
    }
}
