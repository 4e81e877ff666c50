/*
 * Serializable value holder for one server's address and identity: IP, port, ID and name, each
 * read and written through a plain property, with a ToString that formats all four into one line.
 */
namespace SelneVex
{
    using ESBasic.ObjectManagement.Cache;

    using System;
    using System.IO.Compression;
    using System.Net.Security;
    using System.Net.Sockets;
    using System.Runtime.CompilerServices;

    [Serializable]
    public class ServerConfiguration
    {
        private string ip;
        private int port;
        private string serverID;
        private string serverName;

        public string IP
        {
            get
            {
                return ip;
            }
            set { ip = value; }
        }

        public int Port
        {
            get
            {
                return port;
            }
            set { port = value; }
        }

        public string ServerID
        {
            get
            {
                return serverID;
            }
            set { serverID = value; }
        }

        public string ServerName
        {
            get
            {
                return serverName;
            }
            set { serverName = value; }
        }

        /// <summary>
        /// Arguments go to the format string in the order ID, name, IP, port, so placeholder {0}
        /// takes the ID and {3} the port.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override string ToString()
        {
            return string.Format(ResourceCipher.StringTable.nyHasm2uXY(16778), new object[]
                                 {
                                     serverID,
                                     serverName,
                                     ip,
                                     port
                                 });
        }
    }
}
