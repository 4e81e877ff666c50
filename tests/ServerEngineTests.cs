using System;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using ESBasic.ObjectManagement.Managers;
using ESPlatform.Core;
using ESPlatform.Platform;
using ESPlus.Application.Basic;
using ESPlus.Application.Basic.Server;
using ESPlus.Application.CustomizeInfo;
using ESPlus.Rapid;
using ESPlus.Serialization;
using Messages;
using SelneVex.Server.UserManagement;
using ServerCluster;
using ServerGateway;
using Transport;
using Xunit;

namespace SelneVex.Tests
{
    /// <summary>
    /// The server engine as 009, a cluster node and the platform server set it up, its
    /// Initialize run behind its checks.
    /// </summary>
    public class ServerEngineTests
    {
        private readonly BasicMessageTypeRoom basicRoom = new BasicMessageTypeRoom();
        private readonly LocalIdentity client = new LocalIdentity(ClientType.DotNET);

        public ServerEngineTests()
        {
            this.basicRoom.Initialize();
        }

        [Fact]
        public void WithoutAContactsManagerAUserLeavesAndTheEngineClosesEveryConnection()
        {
            RapidServerEngine engine = new RapidServerEngine();
            PassThroughTlsHandler transport = Wire.Start(engine, 0, new EmptyCustomizeHandler(), null);
            engine.UserManager.RelogonMode = RelogonMode.IgnoreNew;
            NetworkStream alice = Wire.LogOn(transport, "alice");
            NetworkStream bob = Wire.LogOn(transport, "bob");

            alice.Close();
            for (int i = 0; i < 50 && engine.UserManager.IsUserOnLine("alice"); i++)
            {
                System.Threading.Thread.Sleep(20);
            }
            Assert.False(engine.UserManager.IsUserOnLine("alice"));
            engine.Close();
            Assert.Throws<EndOfStreamException>(() => Wire.Read(bob));
            Assert.False(engine.UserManager.IsUserOnLine("bob"));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AHeartbeatIsAnsweredOnlyWithAutoRespondHeartBeat(bool autoRespond)
        {
            RapidServerEngine engine = new RapidServerEngine();
            engine.AutoRespondHeartBeat = autoRespond;
            NetworkStream alice = Wire.LogOn(Wire.Start(engine, 0, null, null), "alice");

            Wire.Write(alice, this.client.CreateMessage<Routing.InviteRequestContract>("alice", this.basicRoom.HeartBeat, null));
            Wire.Write(alice, this.client.CreateMessage<Routing.InviteRequestContract>("alice", this.basicRoom.GetMyIPE, null));
            Assert.Equal(autoRespond ? this.basicRoom.HeartBeat : this.basicRoom.GetMyIPE, Wire.Read(alice).GetHeader().GetPriority());
            engine.Close();
        }

        [Fact]
        public void ADeviceCarriesItsNodesIDToThePlatformServerWhichRelaysAndCountsIt()
        {
            // Node B: a user logs on, and the device data it would report to the platform server.
            RapidServerEngine node = new RapidServerEngine("B", "127.0.0.1", 1);
            LoginDeviceData reported = null;
            PassThroughTlsHandler nodeTransport = Wire.Start(node, 0, null, null, false);
            node.UserManager.ClientDeviceConnected += device => reported = device;
            Wire.LogOn(nodeTransport, "alice");
            Assert.Equal("B", reported.AppServerID);

            // The platform server (its gateway behind the engine's checks), with node B logged on.
            ServerClusterController cluster = new ServerClusterController(ServerAssignedPolicy.Poll, new ESBasic.Loggers.EmptyAgileLogger(), 5);
            cluster.StopEngine();
            PlatformGateway gateway = (PlatformGateway)RuntimeHelpers.GetUninitializedObject(typeof(PlatformGateway));
            RapidServerEngine platform = new RapidServerEngine();
            typeof(PlatformGateway).GetField("clusterInfo", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(gateway, cluster);
            typeof(PlatformGateway).GetField("mSideController", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(gateway, platform);
            typeof(PlatformGateway).GetField("userManager", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(gateway, new ObjectManager<string, UserData>());
            NetworkStream nodeB = Wire.LogOn(Wire.Start(platform, 0, gateway, gateway), "B");
            gateway.RegisterServer(new ApplicationServerInfo(new ServerConfiguration { ServerID = "B", IP = "127.0.0.1", Port = 1 }));

            gateway.HandleInformation("B", ClientType.DotNET, 104, CompactPropertySerializer.Default.Serialize(reported));
            byte[] relayed = CompactPropertySerializer.Default.Serialize(new TransferedMessageContract { DestUserID = "alice", Msg = new byte[] { 7 } });
            gateway.HandleInformation("A", ClientType.DotNET, 0, relayed);
            CustomizeMessageTypeRoom customizeRoom = new CustomizeMessageTypeRoom();
            customizeRoom.Initialize();
            Message message;
            do
            {
                message = Wire.Read(nodeB);
            }
            while (message.GetHeader().GetPriority() != customizeRoom.InformationByPost || this.client.ReadMessage<BinaryInformationContract>(message).InformationType != 0);
            Assert.Equal(relayed, this.client.ReadMessage<BinaryInformationContract>(message).Content);

            typeof(PlatformGateway).GetMethod("OnLoopCheckForOnlineCount", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(gateway, new object[] { null });
            Assert.Equal(1, cluster.GetServer("B").OnlineDeviceCount);
            platform.Close();
            node.Close();
        }
    }
}
