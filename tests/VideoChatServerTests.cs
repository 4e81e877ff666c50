using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using ESPlus.Application;
using ESPlus.Application.Basic;
using ESPlus.Application.CustomizeInfo;
using ESPlus.Rapid;
using ESPlus.Serialization;
using OMCS;
using OMCS.Server;
using Telrorix.Demos.VideoChat.Server.NetCore;
using Transport;
using Xunit;

namespace SelneVex.Tests
{
    /// <summary>
    /// The 010 server: its start from App.config, the multimedia log, and, behind the signalling
    /// engine's checks, the signalling log.
    /// </summary>
    [Collection("Console")]
    public class VideoChatServerTests
    {
        /// <summary>
        /// What the action and the threads it starts print, once every expected line is there
        /// (or after five seconds).
        /// </summary>
        private static string CaptureConsole(Action action, params string[] expected)
        {
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(TextWriter.Synchronized(output));
            try
            {
                action();
                DateTime deadline = DateTime.Now.AddSeconds(5);
                while (DateTime.Now < deadline && !Array.TrueForAll(expected, line => output.ToString().Contains(line)))
                {
                    Thread.Sleep(20);
                }
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        [Fact]
        public void StartFromAppConfigRunsTheMultimediaServerAndReportsTheRefusedSignalling()
        {
            string output = CaptureConsole(() => typeof(EsfManager).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] }), "启动服务失败");
            Assert.StartsWith("启动服务失败", output);
            using (TcpClient client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, 9900);
            }
        }

        [Fact]
        public void MultimediaConnectAndLeaveAreLogged()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string output = CaptureConsole(() =>
            {
                new OmcsManager(MultimediaServerFactory.CreateMultimediaServer(port, new DefaultUserVerifier(), new OMCSConfiguration(), false));
                using (TcpClient client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, port);
                    byte[] line = Encoding.UTF8.GetBytes("alice\n");
                    client.GetStream().Write(line, 0, line.Length);
                    Thread.Sleep(300);
                }
            }, "alice已连接OMCS！", "alice断开OMCS连接！");
            Assert.Contains("alice已连接OMCS！", output);
            Assert.Contains("alice断开OMCS连接！", output);
        }

        [Fact]
        public void SignallingConnectMessageAndDisconnectAreLogged()
        {
            RapidServerEngine engine = (RapidServerEngine)RapidEngineFactory.CreateServerEngine();
            engine.ContactsManager = new ESPlus.Application.Contacts.Server.DefaultContactsManager();
            var parts = engine.Compose(0, new CustomizeHandler(), new BasicHandler());
            engine.ConfigureServer(0, parts.LocalIdentity, parts.Connector, false);
            engine.CompleteInitialize(0, parts.Forwarder, parts.CustomizeHandler, parts.BasicHandler);
            PassThroughTlsHandler transport = (PassThroughTlsHandler)typeof(RapidServerEngine).GetField("serverEngine", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(engine);
            BasicMessageTypeRoom basicRoom = new BasicMessageTypeRoom();
            basicRoom.Initialize();
            CustomizeMessageTypeRoom customizeRoom = new CustomizeMessageTypeRoom();
            customizeRoom.Initialize();
            LocalIdentity client = new LocalIdentity(SelneVex.ClientType.DotNET);

            string output = CaptureConsole(() =>
            {
                new EsfManager(engine);
                NetworkStream stream = Wire.Connect(transport);
                Wire.Write(stream, client.CreateMessage<ReqLogonContract>("alice", basicRoom.Logon, new ReqLogonContract("", "", "")));
                Wire.Read(stream);
                byte[] blob = CompactPropertySerializer.Default.Serialize<BlobAndTagContract>(new BlobAndTagContract(new byte[] { 1 }, "t"));
                Wire.Write(stream, client.CreateMessage<BlobFragmentContract>("alice", customizeRoom.BlobByRapidEngine, new BlobFragmentContract(1, 5, 0, blob, true)));
                Thread.Sleep(300);
                stream.Close();
            }, "alice已连接！", "收到alice发送的5消息", "alice断开连接！");
            Assert.Contains("alice已连接！", output);
            Assert.Contains("收到alice发送的5消息", output);
            Assert.Contains("alice断开连接！", output);
        }
    }
}
