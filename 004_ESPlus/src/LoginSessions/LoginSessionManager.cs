using System;
using System.Collections.Generic;
using System.Net;
using ESBasic;
using ESBasic.Loggers;
using ESBasic.Threading.Engines;
using LoginDeviceStore;
using SelneVex;
using SelneVex.Server;
using SelneVex.Server.UserManagement;
using Transport;

namespace LoginSessions
{
    /// <summary>
    /// Keeps the devices logged on to one server, keyed by login ID, with the time each was last
    /// heard from. The logon path adds a device, every message from it activates it, and a closed
    /// connection removes it. With a survive span above zero, a cycle drops the devices silent for
    /// longer than that span.
    /// </summary>
    internal class LoginSessionManager : IEngineActor
    {
        private object locker = new object();
        private LoginDeviceRegistry registry = new LoginDeviceRegistry();
        private Dictionary<string, DateTime> lastActiveTimes = new Dictionary<string, DateTime>();
        private int surviveSpanInSecs = 0;
        private IAgileLogger logger = new EmptyAgileLogger();
        private ITlsHandler server;
        private ILoginDeviceDisplayer loginDeviceDisplayer;
        private AgileCycleEngine cycleEngine;

        public event CbGeneric<LoginDeviceData> SomeOneConnected;
        public event CbGeneric<LoginDeviceData, DisconnectedType> SomeOneDisconnected;

        /// <summary>
        /// When true, the cycle leaves WebSocket devices alone however long they are silent.
        /// </summary>
        public bool DontCheckHeartbeat4Websocket { get; set; }

        /// <summary>
        /// Zero or less: devices are never dropped for silence.
        /// </summary>
        public void SetSurviveSpanInSecs(int secs)
        {
            this.surviveSpanInSecs = secs;
        }

        public void SetLogger(IAgileLogger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Follows the server's connections: a connection bound at logon registers its device (on
        /// the server's ID), and the device goes when its connection closes. Every message keeps
        /// it alive.
        /// </summary>
        public void SetServer(ITlsHandler server)
        {
            this.server = server;
            this.server.ConnectionBound += (endPoint, loginID, clientType) => this.AddDevice(new LoginDeviceData { UserID = MSideHelper.GetUserID(loginID), LoginID = loginID, ClientType = clientType, Address = endPoint, AppServerID = this.server.ServerID });
            this.server.SomeOneDisconnected += (endPoint, disconnectedType) => this.OnConnectionClosed(endPoint, disconnectedType);
            this.server.SomeOneActivated += endPoint => this.OnConnectionActive(endPoint);
        }

        private void OnConnectionClosed(IPEndPoint endPoint, DisconnectedType disconnectedType)
        {
            string loginID;
            lock (this.locker)
            {
                loginID = this.registry.FindLoginId(endPoint);
            }
            if (loginID != null)
            {
                this.RemoveDevice(loginID, disconnectedType);
            }
        }

        private void OnConnectionActive(IPEndPoint endPoint)
        {
            string loginID;
            lock (this.locker)
            {
                loginID = this.registry.FindLoginId(endPoint);
            }
            if (loginID != null)
            {
                this.Activate(loginID);
            }
        }

        public void Initialize()
        {
            if (this.surviveSpanInSecs > 0)
            {
                this.cycleEngine = new AgileCycleEngine(this);
                this.cycleEngine.Start();
            }
        }

        public void Dispose()
        {
            if (this.cycleEngine != null)
            {
                this.cycleEngine.Stop();
            }
        }

        /// <summary>
        /// Registers a device that has logged on. Its login ID and address must not be registered
        /// already.
        /// </summary>
        public void AddDevice(LoginDeviceData device)
        {
            lock (this.locker)
            {
                this.registry.Add(device);
                this.lastActiveTimes[device.LoginID] = DateTime.Now;
            }

            if (this.loginDeviceDisplayer != null)
            {
                this.loginDeviceDisplayer.AddLoginDevice(device.LoginID, device.ClientType, device.Address.ToString());
            }

            if (this.SomeOneConnected != null)
            {
                this.SomeOneConnected(device);
            }
        }

        /// <summary>
        /// An unknown login ID is ignored, so a device is reported gone once.
        /// </summary>
        public void RemoveDevice(string loginID, DisconnectedType disconnectedType)
        {
            LoginDeviceData device;
            lock (this.locker)
            {
                device = this.registry.GetByLoginId(loginID);
                if (device == null)
                {
                    return;
                }

                this.registry.Remove(loginID);
                this.lastActiveTimes.Remove(loginID);
            }

            if (this.loginDeviceDisplayer != null)
            {
                this.loginDeviceDisplayer.RemoveLoginDevice(loginID, disconnectedType.ToString());
            }

            if (this.SomeOneDisconnected != null)
            {
                this.SomeOneDisconnected(device, disconnectedType);
            }
        }

        /// <summary>
        /// Called for a heartbeat or any other message from the device.
        /// </summary>
        public void Activate(string loginID)
        {
            lock (this.locker)
            {
                if (this.lastActiveTimes.ContainsKey(loginID))
                {
                    this.lastActiveTimes[loginID] = DateTime.Now;
                }
            }
        }

        public bool IsOnline(string loginID)
        {
            return this.registry.ContainsLoginId(loginID);
        }

        public IPEndPoint GetDeviceAddress(string loginID)
        {
            return this.registry.GetEndPoint(loginID);
        }

        /// <summary>
        /// Gets the login-device displayer.
        /// </summary>
        public ILoginDeviceDisplayer GetLoginDeviceDisplayer()
        {
            return this.loginDeviceDisplayer;
        }

        /// <summary>
        /// Sets the login-device displayer, which is told of every device added and removed.
        /// </summary>
        public void SetLoginDeviceDisplayer(ILoginDeviceDisplayer displayer)
        {
            this.loginDeviceDisplayer = displayer;
        }

        /// <summary>
        /// Disconnects a device: it is removed as pushed out and its connection closed.
        /// </summary>
        public void DisconnectDevice(string loginID)
        {
            LoginDeviceData device = this.registry.GetByLoginId(loginID);
            if (device != null)
            {
                this.DropDevice(device, DisconnectedType.BeingPushedOut);
            }
        }

        /// <summary>
        /// Gets the device of a login ID, or null.
        /// </summary>
        public LoginDeviceData GetDevice(string loginID)
        {
            return this.registry.GetByLoginId(loginID);
        }

        /// <summary>
        /// Gets all devices logged on.
        /// </summary>
        public List<LoginDeviceData> GetAllDevices()
        {
            return this.registry.GetAllDevices();
        }

        /// <summary>
        /// An unknown login ID is ignored.
        /// </summary>
        public void SetP2PAddress(string loginID, P2PAddress address)
        {
            LoginDeviceData device = this.registry.GetByLoginId(loginID);
            if (device != null)
            {
                device.P2PAddress = address;
            }
        }

        /// <summary>
        /// Drops the devices silent for longer than the survive span.
        /// </summary>
        public bool EngineAction()
        {
            DateTime now = DateTime.Now;
            List<LoginDeviceData> expired = new List<LoginDeviceData>();
            lock (this.locker)
            {
                foreach (LoginDeviceData device in this.registry.GetAllDevices())
                {
                    if (this.DontCheckHeartbeat4Websocket && (device.ClientType == ClientType.WebSocket || device.ClientType == ClientType.WebSocket_SSL))
                    {
                        continue;
                    }

                    if ((now - this.lastActiveTimes[device.LoginID]).TotalSeconds > this.surviveSpanInSecs)
                    {
                        expired.Add(device);
                    }
                }
            }

            foreach (LoginDeviceData device in expired)
            {
                this.logger.LogWithTime(string.Format("{0} dropped: no message for {1} seconds.", device.LoginID, this.surviveSpanInSecs));
                this.DropDevice(device, DisconnectedType.HeartBeatTimeout);
            }

            return true;
        }

        /// <summary>
        /// Removes the device first, so the transport's later report of the closed connection
        /// finds it gone.
        /// </summary>
        private void DropDevice(LoginDeviceData device, DisconnectedType disconnectedType)
        {
            this.RemoveDevice(device.LoginID, disconnectedType);
            if (this.server != null)
            {
                this.server.CloseConnection(device.Address, disconnectedType);
            }
        }
    }
}
