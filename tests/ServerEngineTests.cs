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

        private static PassThroughTlsHandler Start(RapidServerEngine engine, ICustomizeHandler customizeHandler = null, IBasicHandler basicHandler = null, bool complete = true)
        {
            var parts = engine.Compose(0, customizeHandler, basicHandler);
            engine.ConfigureServer(0, parts.LocalIdentity, parts.Connector, false);
            if (complete)
            {
                engine.CompleteInitialize(0, parts.Forwarder, parts.CustomizeHandler, parts.BasicHandler);
            }
            return (PassThroughTlsHandler)typeof(RapidServerEngine).GetField("serverEngine", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(engine);
        }

        private NetworkStream LogOn(PassThroughTlsHandler transport, string userID)
        {
            NetworkStream stream = Wire.Connect(transport);
            Wire.Write(stream, this.client.CreateMessage<ReqLogonContract>(userID, this.basicRoom.Logon, new ReqLogonContract("", "pw", "")));
            Assert.Equal(LogonResult.Succeed, this.client.ReadMessage<ResLogonContract>(Wire.Read(stream)).LogonResult);
            return stream;
        }

        [Fact]
        public void WithoutAContactsManagerAUserLeavesAndTheEngineClosesEveryConnection()
        {
            RapidServerEngine engine = new RapidServerEngine();
            PassThroughTlsHandler transport = Start(engine, new EmptyCustomizeHandler());
            engine.UserManager.RelogonMode = RelogonMode.IgnoreNew;
            NetworkStream alice = this.LogOn(transport, "alice");
            NetworkStream bob = this.LogOn(transport, "bob");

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
            NetworkStream alice = this.LogOn(Start(engine), "alice");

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
            PassThroughTlsHandler nodeTransport = Start(node, complete: false);
            node.UserManager.ClientDeviceConnected += device => reported = device;
            this.LogOn(nodeTransport, "alice");
            Assert.Equal("B", reported.AppServerID);

            // The platform server (its gateway behind the engine's checks), with node B logged on.
            ServerClusterController cluster = new ServerClusterController(ServerAssignedPolicy.Poll, new ESBasic.Loggers.EmptyAgileLogger(), 5);
            cluster.StopEngine();
            PlatformGateway gateway = (PlatformGateway)RuntimeHelpers.GetUninitializedObject(typeof(PlatformGateway));
            RapidServerEngine platform = new RapidServerEngine();
            typeof(PlatformGateway).GetField("clusterInfo", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(gateway, cluster);
            typeof(PlatformGateway).GetField("mSideController", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(gateway, platform);
            typeof(PlatformGateway).GetField("userManager", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(gateway, new ObjectManager<string, UserData>());
            NetworkStream nodeB = this.LogOn(Start(platform, gateway, gateway), "B");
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
