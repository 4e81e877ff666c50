using System.Collections.Generic;
using ESPlus.Core;

namespace ESPlus.Application.Basic
{
    /// <summary>
    /// Message types of the basic service: logon, heartbeat, the query before logon, address and online
    /// queries, pings, kick-out and the notices the server pushes about a user's own devices.
    /// Each property holds its offset (1, 2, ... in declaration order) until Initialize adds
    /// StartKey 10, so the room covers 10 to 27. Client and server build the rooms from this class,
    /// so both ends agree on the numbers.
    /// </summary>
    public class BasicMessageTypeRoom : BaseMessageTypeRoom
    {
        public BasicMessageTypeRoom()
        {
            this.StartKey = 10;
        }

        public int Logon { get; set; } = 1;
        public int HeartBeat { get; set; } = 2;
        public int QueryBeforeLogin { get; set; } = 3;
        public int KickOut { get; set; } = 4;
        public int GetMyIPE { get; set; } = 5;
        public int GetUserIPE { get; set; } = 6;
        public int GetMyOnlineDevice { get; set; } = 7;
        public int GetAllOnlineUsers { get; set; } = 8;
        public int QueryOnline { get; set; } = 9;
        public int QueryOnlines { get; set; } = 10;
        public int PingByServer { get; set; } = 11;
        public int PingByP2PChannel { get; set; } = 12;
        public int PingAck { get; set; } = 13;
        public int CallClient { get; set; } = 14;
        public int BeingKickedOutNotify { get; set; } = 15;
        public int BeingPushedOutNotify { get; set; } = 16;
        public int DeviceOnOfflineNotify { get; set; } = 17;

        /// <summary>
        /// The answers to the client's own requests: the client's receive queue pushes them into its
        /// response queue, where the waiting call picks them up.
        /// </summary>
        public override IList<int> PushKeyList
        {
            get { return new List<int> { this.Logon, this.QueryBeforeLogin, this.GetMyIPE, this.GetUserIPE, this.GetMyOnlineDevice, this.GetAllOnlineUsers, this.QueryOnline, this.QueryOnlines, this.PingAck }; }
        }
    }
}
