namespace SelneVex.Server.UserManagement
{
    /// <summary>
    /// Where a client can be reached for P2P: the address it sees itself at (private) and the
    /// address the server sees it at (public), each with its TCP and UDP port.
    /// </summary>
    public class P2PAddress
    {
        public string PublicIP { get; set; }

        public string PrivateIP { get; set; }

        public int PublicTcpPort { get; set; }

        public int PrivateTcpPort { get; set; }

        public int PublicUdpPort { get; set; }

        public int PrivateUdpPort { get; set; }
    }
}
