using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace ESPlus.Advanced
{
    /// <summary>
    /// TLS settings of the server engine's transport. Without a certificate the transport runs
    /// plain TCP.
    /// </summary>
    public class WssOptions
    {
        public X509Certificate2 X509Certificate2 { get; set; }

        /// <summary>
        /// None lets the system choose the protocol.
        /// </summary>
        public SslProtocols SslProtocols { get; set; } = SslProtocols.None;

        /// <summary>
        /// When set, every client must use TLS.
        /// </summary>
        public bool OnlyWssClient { get; set; }
    }
}
