using System;
using System.Collections.Generic;
using System.Net;
using ESBasic;
using ESPlus.Serialization;

namespace SelneVex.Server.UserManagement
{
    /// <summary>
    /// One online user and the devices it is logged on with, one per client type. Address and
    /// TimeLogon are those of the device the user first logged on with, and stay after that device
    /// has gone.
    /// </summary>
    public class UserData
    {
        private object locker = new object();
        private CbGeneric<UserData> tagChangedCallback;

        public UserData()
        {
            this.Devices = new List<LoginDeviceData>();
        }

        public UserData(LoginDeviceData device) : this()
        {
            this.UserID = device.UserID;
            this.Address = device.Address;
            this.TimeLogon = DateTime.Now;
            this.Devices.Add(device);
        }

        public string UserID { get; set; }

        public byte[] Tag { get; set; }

        public DateTime TimeLogon { get; set; }

        [NotSerializedCompactly]
        public IPEndPoint Address { get; set; }

        /// <summary>
        /// The devices themselves; public for the serializer. Use the methods below to read and
        /// change them.
        /// </summary>
        public List<LoginDeviceData> Devices { get; set; }

        public int DeviceCount
        {
            get
            {
                lock (this.locker)
                {
                    return this.Devices.Count;
                }
            }
        }

        public List<ClientType> DeviceTypeList
        {
            get
            {
                lock (this.locker)
                {
                    return this.Devices.ConvertAll(d => d.ClientType);
                }
            }
        }

        public LoginDeviceData GetDevice(ClientType clientType)
        {
            lock (this.locker)
            {
                return this.Devices.Find(d => d.ClientType == clientType);
            }
        }

        public List<LoginDeviceData> GetDevices()
        {
            lock (this.locker)
            {
                return new List<LoginDeviceData>(this.Devices);
            }
        }

        /// <summary>
        /// A device of a client type the user already has takes the place of the old one.
        /// </summary>
        public void AddOrUpdateDevice(LoginDeviceData device)
        {
            lock (this.locker)
            {
                this.Devices.RemoveAll(d => d.ClientType == device.ClientType);
                this.Devices.Add(device);
            }
        }

        public void RemoveDevice(ClientType clientType)
        {
            lock (this.locker)
            {
                this.Devices.RemoveAll(d => d.ClientType == clientType);
            }
        }

        public void SetTagChangedCallback(CbGeneric<UserData> callback)
        {
            this.tagChangedCallback = callback;
        }

        /// <summary>
        /// Changes the tag and tells the tag-changed callback.
        /// </summary>
        public void UpdateTag(byte[] tag)
        {
            this.Tag = tag;
            if (this.tagChangedCallback != null)
            {
                this.tagChangedCallback(this);
            }
        }

        /// <summary>
        /// Takes over a tag changed elsewhere, without telling the callback, so that it is not
        /// sent back.
        /// </summary>
        public void SetTag(byte[] tag)
        {
            this.Tag = tag;
        }
    }
}
