using System.Collections.Generic;

namespace SelneVex.Boost.NetworkDisk.Passive
{
    /// <summary>
    /// The network-disk calls of the host program, handed to the controls' Initialize. Declared
    /// here for the host to implement; the controls only call it.
    /// ownerID names whose disk it is ("_0" is the user's own network disk), netDiskID which of
    /// that owner's disks, and paths are relative to the disk, with backslashes.
    /// </summary>
    public interface INDiskOutter
    {
        /// <summary>
        /// The files of one folder; null when the disk is not open to this user.
        /// </summary>
        SharedDirectory GetSharedDirectory(string ownerID, string netDiskID, string dirPath);

        NetworkDiskState GetNetworkDiskState(string netDiskID);

        /// <summary>
        /// Starts sending the local file to remotePath. The transfer shows in the file events, with
        /// a comment that Comment4NDisk.Parse reads.
        /// </summary>
        void Upload(string ownerID, string netDiskID, string localPath, string remotePath);

        OperationResult Delete(string ownerID, string netDiskID, string dirPath, List<string> fileNames, List<string> dirNames);

        OperationResult Download(string ownerID, string netDiskID, string remotePath, string localPath, bool isFile);
    }
}
