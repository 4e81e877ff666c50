using System.Collections.Generic;
using ESPlus.Core;

namespace ESPlus.Application.Contacts
{
    /// <summary>
    /// Message types of the contacts service: the contacts and group member queries, broadcasts and
    /// the notices that a contact came online or went offline.
    /// Each property holds its offset (1, 2, ... in declaration order) until Initialize adds
    /// StartKey 80, so the room covers 80 to 86. Client and server build the rooms from this class,
    /// so both ends agree on the numbers.
    /// </summary>
    public class ContactsMessageTypeRoom : BaseMessageTypeRoom
    {
        public ContactsMessageTypeRoom()
        {
            this.StartKey = 80;
        }

        public int GetContracts { get; set; } = 1;
        public int GetGroupMembers { get; set; } = 2;
        public int BroadcastByServer { get; set; } = 3;
        public int BroadcastBlob { get; set; } = 4;
        public int ContactsConnectedNotify { get; set; } = 5;
        public int ContactsOfflineNotify { get; set; } = 6;

        /// <summary>
        /// The answers to the client's own requests: the client's receive queue pushes them into its
        /// response queue, where the waiting call picks them up.
        /// </summary>
        public override IList<int> PushKeyList
        {
            get { return new List<int> { this.GetContracts, this.GetGroupMembers }; }
        }
    }
}
