/*
 * Builds transport components according to the channel kind, with Tcp as the only special case.
 * For Tcp, the TLS handler is an SslClientSession built from the certificate settings when useSsl
 * is true, and a pass-through handler otherwise. Every other kind gets a
 * MessageSessions.ClientSession. CreateStreamAdapter likewise returns one connection-info type for
 * Tcp and another for everything else.
 */
using System.Runtime.CompilerServices;
using App.Connection;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using SecureSocketServer;

namespace Transport
{
    internal static class TransportFactory
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ITlsHandler CreateTlsHandler(ChannelInfo channel, bool useSsl, X509Certificate2 certificate, SslProtocols sslProtocols, bool sslFlag)
        {
            if (channel == ChannelInfo.Tcp)
            {
                if (useSsl)
                    return new SslClientSession(certificate, sslProtocols, sslFlag);
                return new PassThroughTlsHandler();
            }
            // For non-Tcp channels, useSsl, the certificate and the protocol settings are ignored.
            return new MessageSessions.ClientSession();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ClientSettings CreateStreamAdapter(ChannelInfo channel)
        {
            if (channel == ChannelInfo.Tcp)
                return new FallbackConnectionInfo();
            return new StandardConnectionInfo();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IBufferPool CreateDefaultBufferPool()
        {
            return new DefaultBufferPool();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IStreamFactory CreateDefaultStreamFactory()
        {
            return new DefaultStreamFactory();
        }
    }
}
