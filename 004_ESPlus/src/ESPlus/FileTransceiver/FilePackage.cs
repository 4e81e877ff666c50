/*
 * Serializable record of one file chunk, holding its project ID, position, payload bytes and
 * package type, with a parameterless constructor plus a full one.
 */
using System;

namespace ESPlus.FileTransceiver
{
    [Serializable]
    public class FilePackage
    {
        public FilePackage()
        {
        }

        public FilePackage(string projectID, byte index, byte[] data, PackageType packageType)
        {
            this.ProjectID = projectID;
            this.Index = index;
            this.Data = data;
            this.PackageType = packageType;
        }

        public string ProjectID { get; set; }
        /// <summary>
        /// A byte, so values run only from 0 to 255.
        /// </summary>
        public byte Index { get; set; }
        public byte[] Data { get; set; }
        public PackageType PackageType { get; set; }
    }
}
