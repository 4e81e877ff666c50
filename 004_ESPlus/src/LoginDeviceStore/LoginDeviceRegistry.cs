/*
 * Keeps an in-memory two-way index of login devices: one map from login ID to device record and a
 * reverse map from network endpoint to login ID, so a device can be found by either key. Every
 * public method takes the same lock, so the two maps change together and readers never see one
 * updated without the other. Only Add, Remove and Clear write, and Add and Remove keep each
 * endpoint paired with one login ID. GetLoginIds and GetAllDevices return new lists built under
 * the lock, so callers can walk them while other threads change the registry.
 */
namespace LoginDeviceStore
{
    using System.Collections.Generic;
    using System.Net;

    internal sealed class LoginDeviceRegistry
    {
        public LoginDeviceRegistry()
        {
            // A single lock object guards both maps; any new method that touches either map must
            // take it too.
            this.syncLock = new object();
            this.devicesByLoginId = new Dictionary<string, SelneVex.Server.UserManagement.LoginDeviceData>();
            // IPEndPoint compares by address and port, so two separate instances naming the same
            // address and port find the same entry.
            this.loginIdsByEndPoint = new Dictionary<IPEndPoint, string>();
        }

        public void Add(SelneVex.Server.UserManagement.LoginDeviceData device)
        {
            lock (this.syncLock)
            {
                // A duplicate endpoint is refused before either map is written, so the maps stay
                // in step; Dictionary.Add throws on a duplicate login ID.
                if (this.loginIdsByEndPoint.ContainsKey(device.Address))
                {
                    throw new System.ArgumentException("An item with the same key has already been added.");
                }
                // If this throws on a duplicate login ID, the endpoint map has not been written
                // yet, so both maps still match.
                this.devicesByLoginId.Add(device.LoginID, device);
                this.loginIdsByEndPoint.Add(device.Address, device.LoginID);
            }
        }

        public void Remove(string loginId)
        {
            lock (this.syncLock)
            {
                // An unknown login ID leaves both maps untouched and does not throw.
                SelneVex.Server.UserManagement.LoginDeviceData loginDeviceData = null;
                if (this.devicesByLoginId.ContainsKey(loginId))
                {
                    loginDeviceData = this.devicesByLoginId[loginId];
                }

                if (loginDeviceData != null)
                {
                    this.devicesByLoginId.Remove(loginId);
                    // The endpoint key is read from the stored record, so the caller needs only
                    // the login ID to clear both maps.
                    this.loginIdsByEndPoint.Remove(loginDeviceData.Address);
                }
            }
        }

        public string FindLoginId(IPEndPoint endPoint)
        {
            lock (this.syncLock)
            {
                if (!this.loginIdsByEndPoint.ContainsKey(endPoint))
                {
                    // Null means the endpoint is not registered.
                    return null;
                }

                return this.loginIdsByEndPoint[endPoint];
            }
        }

        public SelneVex.Server.UserManagement.LoginDeviceData GetByLoginId(string loginId)
        {
            lock (this.syncLock)
            {
                if (this.devicesByLoginId.ContainsKey(loginId))
                {
                    return this.devicesByLoginId[loginId];
                }

                return null;
            }
        }

        public SelneVex.Server.UserManagement.LoginDeviceData GetByEndPoint(IPEndPoint endPoint)
        {
            lock (this.syncLock)
            {
                if (!this.loginIdsByEndPoint.ContainsKey(endPoint))
                {
                    return null;
                }

                // Two lookups: endpoint to login ID, then login ID to record. This relies on every
                // login ID in the reverse map also being a key in the first map, which Add and
                // Remove keep.
                return this.devicesByLoginId[this.loginIdsByEndPoint[endPoint]];
            }
        }

        public bool ContainsLoginId(string loginId)
        {
            lock (this.syncLock)
            {
                return this.devicesByLoginId.ContainsKey(loginId);
            }
        }

        public bool ContainsEndPoint(IPEndPoint endPoint)
        {
            lock (this.syncLock)
            {
                return this.loginIdsByEndPoint.ContainsKey(endPoint);
            }
        }

        public IPEndPoint GetEndPoint(string loginId)
        {
            lock (this.syncLock)
            {
                if (this.devicesByLoginId.ContainsKey(loginId))
                {
                    // The endpoint is read from the stored record, not from the reverse map.
                    return this.devicesByLoginId[loginId].Address;
                }

                return null;
            }
        }

        public void Clear()
        {
            lock (this.syncLock)
            {
                this.devicesByLoginId.Clear();
                this.loginIdsByEndPoint.Clear();
            }
        }

        public List<string> GetLoginIds()
        {
            lock (this.syncLock)
            {
                return new List<string>(this.devicesByLoginId.Keys);
            }
        }

        public List<SelneVex.Server.UserManagement.LoginDeviceData> GetAllDevices()
        {
            lock (this.syncLock)
            {
                return new List<SelneVex.Server.UserManagement.LoginDeviceData>(this.devicesByLoginId.Values);
            }
        }

        public int GetDeviceCount()
        {
            lock (this.syncLock)
            {
                return this.devicesByLoginId.Count;
            }
        }

        /// <summary>
        /// The shared lock for all reads and writes of the two maps below.
        /// </summary>
        private object syncLock;
        /// <summary>
        /// Primary store; its count is the device count.
        /// </summary>
        private IDictionary<string, SelneVex.Server.UserManagement.LoginDeviceData> devicesByLoginId;
        /// <summary>
        /// Reverse index from endpoint to login ID, kept in step with the primary store.
        /// </summary>
        private IDictionary<IPEndPoint, string> loginIdsByEndPoint;
    }
}
