using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using ESBasic.Loggers;
using ESPlatform.Core;
using ESPlatform.Platform;
using ServerCluster;
using Xunit;

namespace SelneVex.Tests
{
    /// <summary>
    /// The platform server's registry of cluster nodes and its server-token map, as PlatformServer
    /// and PlatformGateway wire them. A node's own way there (its embedded client engine's logon)
    /// needs a login ID, which MSideHelper can't build from the hidden prefix string, so the node
    /// side is not reached here.
    /// </summary>
    public class PlatformTests
    {
        private static ApplicationServerInfo Node(string serverID, int port)
        {
            return new ApplicationServerInfo(new ServerConfiguration { ServerID = serverID, IP = "127.0.0.1", Port = port });
        }

        /// <summary>
        /// A program whose platform server is refused (the expiry check) ends once Main returns:
        /// the cluster's reselection cycle, started before the refusal, does not hold it.
        /// </summary>
        [Fact]
        public void AProgramWhosePlatformServerIsRefusedEnds()
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("dotnet", "\"" + typeof(PlatformTests).Assembly.Location + "\" platform-server") { RedirectStandardOutput = true };
            using (Process program = Process.Start(startInfo))
            {
                bool ended = program.WaitForExit(10000);
                if (!ended)
                {
                    program.Kill();
                }
                string output = program.StandardOutput.ReadToEnd();
                Assert.StartsWith("refused: ", output);
                Assert.True(ended, output);
            }
        }

        [Fact]
        public void NodeIsListedFromRegistrationUntilItLeaves()
        {
            ServerClusterController cluster = new ServerClusterController(ServerAssignedPolicy.Poll, new EmptyAgileLogger(), 5);
            List<string> events = new List<string>();
            cluster.ServerRegistered += info => events.Add("+" + info.ServerID);
            cluster.ServerUnregistered += id => events.Add("-" + id);

            cluster.RegisterServer(Node("s1", 4531));
            cluster.EngineAction();
            Assert.True(cluster.IsServerOnline("s1"));
            Assert.Equal("127.0.0.1:4531", cluster.GetAllServers().Single().Address);
            Assert.Equal("s1", cluster.GetServerToLogon().ServerID);

            cluster.UnregisterServer("s1");
            Assert.False(cluster.IsServerOnline("s1"));
            Assert.Empty(cluster.GetAllServers());
            Assert.Null(cluster.GetServerToLogon());
            Assert.Equal(new[] { "+s1", "-s1" }, events);
            cluster.StopEngine();
        }

        [Fact]
        public void LogonsGoToNormalServersOnlyByThePolicy()
        {
            // The controller's own cycle runs once at start; it is stopped so that only the test's
            // cycles assign.
            ServerClusterController poll = new ServerClusterController(ServerAssignedPolicy.Poll, new EmptyAgileLogger(), 5);
            poll.StopEngine();
            System.Threading.Thread.Sleep(100);
            poll.RegisterServer(Node("a", 1));
            poll.RegisterServer(Node("b", 2));
            poll.FreezeServer("a");
            for (int i = 0; i < 3; i++)
            {
                poll.EngineAction();
                Assert.Equal("b", poll.GetServerToLogon().ServerID);
            }
            poll.FreezeServer("b");
            Assert.Null(poll.GetServerToLogon());
            poll.DefreezeServer("a");
            Assert.Equal("a", poll.GetServerToLogon().ServerID);

            ServerClusterController least = new ServerClusterController(ServerAssignedPolicy.MinUserCount, new EmptyAgileLogger(), 5);
            least.StopEngine();
            System.Threading.Thread.Sleep(100);
            least.RegisterServer(Node("a", 1));
            least.RegisterServer(Node("b", 2));
            least.UpdateOnlineDeviceCount("a", 7);
            least.UpdateOnlineDeviceCount("b", 3);
            least.EngineAction();
            Assert.Equal("b", least.GetServerToLogon().ServerID);
        }

        [Fact]
        public void ServerTokenBelongsToTheFirstServerThatPresentsItUntilRemoved()
        {
            ServerTokenAssigner assigner = new ServerTokenAssigner();
            Assert.Equal("s1", assigner.GetServerIDByToken("s1", "group-7"));
            Assert.Equal("s1", assigner.GetServerIDByToken("s2", "group-7"));
            Assert.Equal("s1", assigner.GetAllServerTokens()["group-7"]);

            assigner.RemoveToken("group-7");
            Assert.Equal("s2", assigner.GetServerIDByToken("s2", "group-7"));
        }
    }
}
