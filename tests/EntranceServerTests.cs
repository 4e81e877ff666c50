using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using ESPlus.Application;
using ESPlus.Application.Basic;
using ESPlus.Application.Contacts;
using ESPlus.Application.CustomizeInfo;
using ESPlus.Rapid;
using Messages;
using Newtonsoft.Json;
using SelneVex.EntranceDemo.Core.NetCore;
using SelneVex.EntranceDemo.Linux.Server;
using Transport;
using Xunit;

namespace SelneVex.Tests
{
    /// <summary>
    /// The 003 server as its Program wires it. Its start is refused by the licence and expiry
    /// checks; behind them, the engine's own steps run, and clients speak to it on loopback.
    /// </summary>
    [Collection("Console")]
    public class EntranceServerTests
    {
        private readonly CustomizeMessageTypeRoom customizeRoom = new CustomizeMessageTypeRoom();
        private readonly ContactsMessageTypeRoom contactsRoom = new ContactsMessageTypeRoom();
        private readonly LocalIdentity client = new LocalIdentity(ClientType.DotNET);
        private readonly RapidServerEngine engine;
        private readonly PassThroughTlsHandler transport;

        public EntranceServerTests()
        {
            this.customizeRoom.Initialize();
            this.contactsRoom.Initialize();

            // Program.Main's own steps, with Initialize's parts run behind its checks.
            this.engine = (RapidServerEngine)RapidEngineFactory.CreateServerEngine();
            Program.RapidServerEngine = this.engine;
            ESPlus.Application.Contacts.Server.DefaultContactsManager contacts = new ESPlus.Application.Contacts.Server.DefaultContactsManager();
            this.engine.ContactsManager = contacts;
            this.engine.SecurityLogEnabled = true;
            this.transport = Wire.Start(this.engine, 0, new CustomizeHandler(), new BasicHandler());
            contacts.UserManager = this.engine.UserManager;
            this.engine.ContactsController.ContactsConnectedNotifyEnabled = true;
            this.engine.ContactsController.ContactsDisconnectedNotifyEnabled = true;
            this.engine.UserManager.RelogonMode = SelneVex.Server.UserManagement.RelogonMode.IgnoreNew;
        }

        private NetworkStream LogOn(string userID, LogonResult expected = LogonResult.Succeed)
        {
            return Wire.LogOn(this.transport, userID, expected);
        }

        [Fact]
        public void StartIsRefusedAndReported()
        {
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] });
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.StartsWith("启动服务失败", output.ToString());
        }

        [Fact]
        public void LogonIsAcceptedOnceUnderIgnoreNew()
        {
            this.LogOn("alice");
            this.LogOn("alice", LogonResult.HadLoggedOn);
            Assert.True(this.engine.UserManager.IsUserOnLine("alice"));
        }

        [Fact]
        public void TextIsRelayedAsABlobAndRecallWithSend()
        {
            NetworkStream alice = this.LogOn("alice");
            NetworkStream bob = this.LogOn("bob");
            byte[] text = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new EmotionTextChatContract { ListenerID = "bob", ContentStr = "hi" }));
            Wire.Write(alice, this.client.CreateMessage<BinaryInformationContract>("alice", this.customizeRoom.InformationBySend, new BinaryInformationContract(InformationTypes.TextChat, text)));
            BlobFragmentContract fragment = this.client.ReadMessage<BlobFragmentContract>(Wire.NextOfType(bob, this.customizeRoom.BlobInformation));
            Assert.Equal(text, fragment.Fragment);

            byte[] recall = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new BaseChatContract { ListenerID = "bob" }));
            Wire.Write(alice, this.client.CreateMessage<BinaryInformationContract>("alice", this.customizeRoom.InformationBySend, new BinaryInformationContract(InformationTypes.RecallMsg, recall)));
            BinaryInformationContract relayed = this.client.ReadMessage<BinaryInformationContract>(Wire.NextOfType(bob, this.customizeRoom.InformationBySend));
            Assert.Equal(InformationTypes.RecallMsg, relayed.InformationType);
            Assert.Equal(recall, relayed.Content);
        }

        [Fact]
        public void QueryFourAnswersTheSum()
        {
            NetworkStream alice = this.LogOn("alice");
            byte[] query = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new MathModel { FirstAddEnd = 20, SecondAddEnd = 22 }));
            Wire.Write(alice, this.client.CreateMessage<BinaryInformationContract>("alice", this.customizeRoom.Request, new BinaryInformationContract(InformationTypes.ClientSyncCallServer, query)));
            BinaryInformationContract answer = this.client.ReadMessage<BinaryInformationContract>(Wire.NextOfType(alice, this.customizeRoom.Response));
            Assert.Equal("42", Encoding.UTF8.GetString(answer.Content));
        }

        [Fact]
        public void ContactsHearOfComingAndGoingAndTheSecurityLogRecordsIt()
        {
            NetworkStream alice = this.LogOn("alice");
            NetworkStream bob = this.LogOn("bob");
            Assert.Equal("bob", this.client.ReadMessage<UserContract>(Wire.NextOfType(alice, this.contactsRoom.ContactsConnectedNotify)).UserID);
            bob.Close();
            UserContract offline = this.client.ReadMessage<UserContract>(Wire.NextOfType(alice, this.contactsRoom.ContactsOfflineNotify));
            Assert.Equal("bob", offline.UserID);
            Assert.True(offline.AllClientType);
            string log = File.ReadAllText(Path.Combine("SecurityLog", "SecurityLog.txt"));
            Assert.Contains("bob", log);
        }
    }
}
