using System.Net;
using System.Net.Sockets;
using System.Reflection;
using ESPlus.Application.Basic.Server;
using ESPlus.Application.CustomizeInfo;
using ESPlus.Rapid;
using Transport;
using Xunit;

namespace SelneVex.Tests
{
    /// <summary>
    /// The client engine as a program gets it from the factory, against the server engine started
    /// behind its checks.
    /// </summary>
    public class ClientEngineTests
    {
        private class QueryAnswering : EmptyBasicHandler, IBasicHandler
        {
            string IBasicHandler.HandleQueryBeforeLogin(AgileIPE clientAddr, int queryType, string query)
            {
                return queryType + ":" + query;
            }
        }

        [Fact]
        public void QueryBeforeLoginIsAnsweredByTheServersBasicHandler()
        {
            RapidServerEngine server = (RapidServerEngine)RapidEngineFactory.CreateServerEngine();
            var parts = server.Compose(0, new EmptyCustomizeHandler(), new QueryAnswering());
            server.ConfigureServer(0, parts.LocalIdentity, parts.Connector, false);
            server.CompleteInitialize(0, parts.Forwarder, parts.CustomizeHandler, parts.BasicHandler);
            PassThroughTlsHandler transport = (PassThroughTlsHandler)typeof(RapidServerEngine).GetField("serverEngine", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(server);

            // The server's own accept engine is behind the licence check: the test accepts for it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Wire.AcceptFor(transport, listener);

            IRapidPassiveEngine client = RapidEngineFactory.CreatePassiveEngine();
            string answer = client.QueryBeforeLogin("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, 7, "ping");
            listener.Stop();
            Assert.Equal("7:ping", answer);
        }
    }
}
