using System.Security.Authentication;
using SecureSocketServer;

namespace Transport
{
    /// <summary>
    /// The plain TCP transport: the secure one with no certificate, so no connection is wrapped
    /// in TLS.
    /// </summary>
    internal class PassThroughTlsHandler : SslClientSession
    {
        public PassThroughTlsHandler()
            : base(null, SslProtocols.None, false)
        {
        }
    }
}
