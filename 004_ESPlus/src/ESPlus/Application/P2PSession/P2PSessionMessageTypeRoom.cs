using System.Collections.Generic;
using ESPlus.Core;

namespace ESPlus.Application.P2PSession
{
    /// <summary>
    /// Message types of P2P sessions: the P2P logon, the peer data and public address queries, the
    /// TCP and UDP invitations, the UDP hole-punching helpers and the test on a direct TCP channel.
    /// Each property holds its offset (1, 2, ... in declaration order) until Initialize adds
    /// StartKey 60, so the room covers 60 to 70. Client and server build the rooms from this class,
    /// so both ends agree on the numbers.
    /// </summary>
    public class P2PSessionMessageTypeRoom : BaseMessageTypeRoom
    {
        public P2PSessionMessageTypeRoom()
        {
            this.StartKey = 60;
        }

        public int P2PLogon { get; set; } = 1;
        public int ReqUserData { get; set; } = 2;
        public int GetMyPublicIPE { get; set; } = 3;
        public int InviteTcpP2P { get; set; } = 4;
        public int InviteUdpP2P { get; set; } = 5;
        public int Help4UDP_SynAck { get; set; } = 6;
        public int Help4UDP_FeedbackVacancy { get; set; } = 7;
        public int Help4UDP_PMTUTestAck { get; set; } = 8;
        public int Help4UDP_Exit { get; set; } = 9;
        public int TcpP2PChannelTest { get; set; } = 10;

        /// <summary>
        /// The answers to the client's own requests: the client's receive queue pushes them into its
        /// response queue, where the waiting call picks them up.
        /// </summary>
        public override IList<int> PushKeyList
        {
            get { return new List<int> { this.ReqUserData, this.GetMyPublicIPE }; }
        }
    }
}
