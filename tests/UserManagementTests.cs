using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using LoginSessions;
using SelneVex;
using SelneVex.Server;
using SelneVex.Server.UserManagement;
using Xunit;

namespace SelneVex.Tests
{
    /// <summary>
    /// The server's user management as RapidServerEngine wires it: the logon path adds devices to
    /// the LoginSessionManager, the UserManager built on it keeps the users, the SecurityLogMonitor
    /// writes their comings and goings. Login IDs here carry a two-character prefix ending in '#',
    /// which MSideHelper strips whether or not it knows it (the known prefixes come from a hidden
    /// string).
    /// </summary>
    public class UserManagementTests
    {
        private static int nextPort = 20000;

        private static LoginDeviceData Device(string userID, string prefix, ClientType clientType)
        {
            return new LoginDeviceData
            {
                UserID = userID,
                LoginID = prefix + "#" + userID,
                ClientType = clientType,
                Address = new IPEndPoint(IPAddress.Loopback, Interlocked.Increment(ref nextPort))
            };
        }

        [Fact]
        public void UserStaysOnlineFromFirstDeviceToLastDevice()
        {
            LoginSessionManager sessions = new LoginSessionManager();
            sessions.Initialize();
            UserSessions.UserManager users = new UserSessions.UserManager(sessions);
            int connected = 0;
            DisconnectedType? disconnectedType = null;
            int disconnected = 0;
            users.SomeOneConnected += u => connected++;
            users.SomeOneDisconnected += (u, t) => { disconnected++; disconnectedType = t; };

            LoginDeviceData pc = Device("alice", "a", ClientType.DotNET);
            LoginDeviceData phone = Device("alice", "b", ClientType.Android);
            sessions.AddDevice(pc);
            sessions.AddDevice(phone);
            Assert.True(users.IsUserOnLine("alice"));
            Assert.Equal(1, connected);
            Assert.Equal(1, users.UserCount);
            Assert.Equal(2, users.GetUserData("alice").DeviceCount);

            sessions.RemoveDevice(pc.LoginID, DisconnectedType.NetworkInterrupted);
            sessions.RemoveDevice(pc.LoginID, DisconnectedType.NetworkInterrupted);
            Assert.True(users.IsUserOnLine("alice"));
            Assert.Equal(0, disconnected);

            sessions.RemoveDevice(phone.LoginID, DisconnectedType.BeingPushedOut);
            Assert.False(users.IsUserOnLine("alice"));
            Assert.Equal(1, disconnected);
            Assert.Equal(DisconnectedType.BeingPushedOut, disconnectedType);
            Assert.Empty(users.GetAllLoginDevice());
            sessions.Dispose();
        }

        [Fact]
        public void SilentDeviceIsDroppedAfterSurviveSpan()
        {
            LoginSessionManager sessions = new LoginSessionManager();
            sessions.SetSurviveSpanInSecs(1);
            UserSessions.UserManager users = new UserSessions.UserManager(sessions);
            ManualResetEvent dropped = new ManualResetEvent(false);
            DisconnectedType? type = null;
            users.SomeOneDisconnected += (u, t) => { type = t; dropped.Set(); };
            sessions.Initialize();

            LoginDeviceData silent = Device("carol", "a", ClientType.DotNET);
            LoginDeviceData talking = Device("dave", "a", ClientType.DotNET);
            sessions.AddDevice(silent);
            sessions.AddDevice(talking);
            DateTime deadline = DateTime.Now.AddSeconds(6);
            while (!dropped.WaitOne(200) && DateTime.Now < deadline)
            {
                sessions.Activate(talking.LoginID);
            }

            Assert.Equal(DisconnectedType.HeartBeatTimeout, type);
            Assert.False(users.IsUserOnLine("carol"));
            Assert.True(users.IsUserOnLine("dave"));
            sessions.Dispose();
        }

        [Fact]
        public void SecurityLogWritesALinePerConnectAndDisconnect()
        {
            LoginSessionManager sessions = new LoginSessionManager();
            sessions.Initialize();
            UserSessions.UserManager users = new UserSessions.UserManager(sessions);
            SecurityLogMonitor monitor = new SecurityLogMonitor(users);
            string userID = "erin" + Guid.NewGuid().ToString("N");

            LoginDeviceData device = Device(userID, "a", ClientType.DotNET);
            sessions.AddDevice(device);
            sessions.RemoveDevice(device.LoginID, DisconnectedType.NetworkInterrupted);

            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SecurityLog", "SecurityLog.txt");
            string[] lines = File.ReadAllLines(path).Where(l => l.Contains(userID)).ToArray();
            Assert.Equal(2, lines.Length);
            Assert.Contains("Client Connected!", lines[0]);
            Assert.Contains(device.Address.ToString(), lines[0]);
            Assert.Contains("DisconnectedType:NetworkInterrupted", lines[1]);
            sessions.Dispose();
        }
    }
}
