using System;
using System.Net;
using System.Net.Sockets;
using ESPlus.Application.Basic;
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
    public class ClientEngineTests : IDisposable
    {
        private class QueryAnswering : EmptyBasicHandler, IBasicHandler
        {
            string IBasicHandler.HandleQueryBeforeLogin(AgileIPE clientAddr, int queryType, string query)
            {
                return queryType + ":" + query;
            }
        }

        private readonly RapidServerEngine server = (RapidServerEngine)RapidEngineFactory.CreateServerEngine();
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

        /// <summary>
        /// Starts the server engine behind its checks; its own accept engine is behind the licence
        /// check, so the test accepts for it. Returns the port.
        /// </summary>
        private int StartServer(IBasicHandler basicHandler)
        {
            PassThroughTlsHandler transport = Wire.Start(this.server, 0, new EmptyCustomizeHandler(), basicHandler);
            this.listener.Start();
            Wire.AcceptFor(transport, this.listener);
            return ((IPEndPoint)this.listener.LocalEndpoint).Port;
        }

        public void Dispose()
        {
            this.listener.Stop();
            this.server.Close();
        }

        [Fact]
        public void QueryBeforeLoginIsAnsweredByTheServersBasicHandler()
        {
            int port = this.StartServer(new QueryAnswering());

            IRapidPassiveEngine client = RapidEngineFactory.CreatePassiveEngine();
            string answer = client.QueryBeforeLogin("127.0.0.1", port, 7, "ping");
            Assert.Equal("7:ping", answer);
        }

        /// <summary>
        /// The password the client logs on with is the one the server's basic handler checks. The
        /// engine's Initialize stops at the hidden login-ID prefix, so the client is its stack as
        /// Initialize wires it.
        /// </summary>
        [Fact]
        public void LogonDeliversThePasswordToTheServersBasicHandler()
        {
            int port = this.StartServer(new ClientHandlersTests.BasicHandler());

            using (ClientHandlersTests.Client alice = new ClientHandlersTests.Client("alice", port), bob = new ClientHandlersTests.Client("bob", port))
            {
                Assert.Equal(LogonResult.Succeed, alice.Logon("pw").LogonResult);
                Assert.Equal("wrong password", bob.Logon("guess").FailureCause);
            }
        }
    }
}
