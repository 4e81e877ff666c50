/*
 * Describes one application server. It extends the SelneVex server configuration with a printable
 * address, a state that only this assembly can change, start and last-update times, and an online
 * device count. The copy constructor takes the four identity fields from an existing
 * configuration, and every other field keeps its default until set.
 */
using System;
using SelneVex;

namespace ESPlatform.Core
{
    [Serializable]
    public class ApplicationServerInfo : SelneVex.ServerConfiguration
    {
        public ApplicationServerInfo()
        {
        }

        /// <summary>
        /// A server as its own configuration describes it.
        /// </summary>
        public ApplicationServerInfo(SelneVex.ServerConfiguration config)
        {
            // Only IP, Port, ServerID and ServerName are copied; state, times and the device count
            // start fresh.
            this.IP = config.IP;
            this.Port = config.Port;
            this.ServerID = config.ServerID;
            this.ServerName = config.ServerName;
        }
     
        public string Address
        {
            get
            {
                return string.Format("{0}:{1}", IP, Port);
            }
        }

        private ApplicationServerState state;
        /// <summary>
        /// Read-only to callers; the setter is the internal SetState, so only this assembly can
        /// change it.
        /// </summary>
        public ApplicationServerState State
        {
            get { return state; }
        }

        internal void SetState(ApplicationServerState state)
        {
            this.state = state;
        }

        private DateTime startTime = new DateTime(2010, 1, 1, 1, 1, 1);
        /// <summary>
        /// 本次启动的时间。　对Relay为 ２０１０年１月１日，因为Relay没有使用增量更新的功能　.
        /// </summary>
        public DateTime StartTime
        {
            get { return startTime; }
            set { startTime = value; }
        }

        private DateTime lastUpdateTime;
        /// <summary>
        /// The last time update this class.
        /// </summary>
        public DateTime LastUpdateTime
        {
            get { return lastUpdateTime; }
            set { lastUpdateTime = value; }
        }

        private int onlineDeviceCount;
        public int OnlineDeviceCount
        {
            get { return onlineDeviceCount; }
            set
            {
                // Negative counts are clamped: setting -3 stores 0, while 0 or more is stored as
                // given.
                if (value >= 0)
                {
                    onlineDeviceCount = value;
                    return;
                }

                onlineDeviceCount = 0;

            }
        }
    }
}
