/*
 * Keeps a two-way index between login IDs and the network endpoints of their devices, so a device
 * can be found from either key. Every member takes the same lock, so the two maps always change
 * together and stay in step. Add writes to both maps, Remove deletes from both, and address
 * lookups go through the reverse map to reach the device record.
 */
using SelneVex.Server.UserManagement;
using System.Collections.Generic;
using System.Net;

namespace DeviceLogins
{
    sealed class LoginDeviceRegistry
    {
        object locker;
        /// <summary>
        /// Each key in the reverse map below points to a login ID present here; FindByAddress
        /// relies on this.
        /// </summary>
        IDictionary<string, LoginDeviceData> devicesByLoginId;
        IDictionary<IPEndPoint, string> loginIdsByAddress;

        public void Add(LoginDeviceData device)
        {
            lock (locker)
            {
                // The address is checked before either map is touched, so a duplicate address
                // throws without leaving a half-added entry.
                if (loginIdsByAddress.ContainsKey(device.Address))
                {
                    throw new System.ArgumentException("An item with the same key has already been added.");
                }
                // A duplicate login ID is rejected by this Add, which comes before any write to
                // the reverse map.
                devicesByLoginId.Add(device.LoginID, device);
                loginIdsByAddress.Add(device.Address, device.LoginID);
            }
        }

        public void Remove(string loginId)
        {
            lock (locker)
            {
                // An unknown login ID leaves device null, so removal is a no-op rather than an
                // error.
                LoginDeviceData device = null;
                if (devicesByLoginId.ContainsKey(loginId))
                {
                    device = devicesByLoginId[loginId];
                }

                if (device != null)
                {
                    devicesByLoginId.Remove(loginId);
                    // The reverse entry is found through the stored device's Address, since the
                    // caller gives only the login ID.
                    loginIdsByAddress.Remove(device.Address);
                }
            }
        }

        public string GetLoginId(IPEndPoint address)
        {
            lock (locker)
            {
                if (!loginIdsByAddress.ContainsKey(address))
                {
                    return null;
                }
                return loginIdsByAddress[address];
            }
        }

        public LoginDeviceData FindByLoginId(string loginId)
        {
            lock (locker)
            {
                if (devicesByLoginId.ContainsKey(loginId))
                {
                    return devicesByLoginId[loginId];
                }
                return null;
            }
        }

        public LoginDeviceData FindByAddress(IPEndPoint address)
        {
            lock (locker)
            {
                if (!loginIdsByAddress.ContainsKey(address))
                {
                    return null;
                }
                // Two-step lookup: address to login ID, then login ID to device.
                return devicesByLoginId[loginIdsByAddress[address]];
            }
        }

        public bool ContainsLoginId(string loginId)
        {
            lock (locker)
            {
                return devicesByLoginId.ContainsKey(loginId);
            }
        }

        public bool ContainsAddress(IPEndPoint address)
        {
            lock (locker)
            {
                return loginIdsByAddress.ContainsKey(address);
            }
        }

        public IPEndPoint GetAddress(string loginId)
        {
            lock (locker)
            {
                if (!devicesByLoginId.ContainsKey(loginId))
                {
                    return null;
                }
                return devicesByLoginId[loginId].Address;
            }
        }

        public void Clear()
        {
            lock (locker)
            {
                devicesByLoginId.Clear();
                loginIdsByAddress.Clear();
            }
        }

        public List<string> GetLoginIds()
        {
            lock (locker)
            {
                // Copies the keys so the caller can iterate without holding the lock; later
                // changes are not reflected in the copy.
                return new List<string>(devicesByLoginId.Keys);
            }
        }

        public List<LoginDeviceData> GetDevices()
        {
            lock (locker)
            {
                return new List<LoginDeviceData>(devicesByLoginId.Values);
            }
        }

        public int Count
        {
            // Counts login IDs, which equals the number of addresses because the two maps stay in
            // step.
            get { lock (locker) { return devicesByLoginId.Count; } }
        }
    }
}
