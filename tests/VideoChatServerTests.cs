using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ESPlus.Application;
using ESPlus.Application.Basic;
using ESPlus.Application.CustomizeInfo;
using ESPlus.Rapid;
using ESPlus.Serialization;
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

        /// <summary>
        /// 010 started as the README says: its signalling start is refused, and the multimedia
        /// server goes on serving OMCS_Port (App.config) until the process is stopped.
        /// </summary>
        [Fact]
        public void StartedFromAppConfigItKeepsServingTheMultimediaPortUntilStopped()
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("dotnet", "\"" + typeof(EsfManager).Assembly.Location + "\"") { RedirectStandardOutput = true };
            StringBuilder output = new StringBuilder();
            Func<string, bool> printed = line =>
            {
                for (DateTime deadline = DateTime.Now.AddSeconds(10); DateTime.Now < deadline; Thread.Sleep(20))
                {
                    lock (output)
                    {
                        if (output.ToString().Contains(line))
                        {
                            return true;
                        }
                    }
                }
                return false;
            };
            using (Process server = Process.Start(startInfo))
            {
                server.OutputDataReceived += (sender, e) => { lock (output) { output.AppendLine(e.Data); } };
                server.BeginOutputReadLine();
                try
                {
                    Assert.True(printed("启动服务失败"), output.ToString());
                    Thread.Sleep(500);
                    Assert.False(server.HasExited, output.ToString());
                    using (TcpClient client = new TcpClient())
                    {
                        client.Connect(IPAddress.Loopback, 9900);
                        byte[] line = Encoding.UTF8.GetBytes("alice\n");
                        client.GetStream().Write(line, 0, line.Length);
                        Assert.True(printed("alice已连接OMCS！"), output.ToString());
                    }
                    Assert.True(printed("alice断开OMCS连接！"), output.ToString());
                }
                finally
                {
                    server.Kill();
                }
            }
        }

        [Fact]
        public void SignallingConnectMessageAndDisconnectAreLogged()
        {
            RapidServerEngine engine = (RapidServerEngine)RapidEngineFactory.CreateServerEngine();
            engine.ContactsManager = new ESPlus.Application.Contacts.Server.DefaultContactsManager();
            PassThroughTlsHandler transport = Wire.Start(engine, 0, new CustomizeHandler(), new BasicHandler());
            CustomizeMessageTypeRoom customizeRoom = new CustomizeMessageTypeRoom();
            customizeRoom.Initialize();
            LocalIdentity client = new LocalIdentity(SelneVex.ClientType.DotNET);

            string output = CaptureConsole(() =>
            {
                new EsfManager(engine);
                NetworkStream stream = Wire.LogOn(transport, "alice");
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
