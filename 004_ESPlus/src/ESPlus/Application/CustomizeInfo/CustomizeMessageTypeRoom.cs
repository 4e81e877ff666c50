using System.Collections.Generic;
using ESPlus.Core;

namespace ESPlus.Application.CustomizeInfo
{
    /// <summary>
    /// Message types of the customize-information service: information sent, posted or acknowledged,
    /// request and response, blobs, and the query of a client's time.
    /// Each property holds its offset (1, 2, ... in declaration order) until Initialize adds
    /// StartKey 30, so the room covers 30 to 45. Client and server build the rooms from this class,
    /// so both ends agree on the numbers.
    /// </summary>
    public class CustomizeMessageTypeRoom : BaseMessageTypeRoom
    {
        public CustomizeMessageTypeRoom()
        {
            this.StartKey = 30;
        }

        public int InformationBySend { get; set; } = 1;
        public int InformationByPost { get; set; } = 2;
        public int InformationNeedAck { get; set; } = 3;
        public int Ack { get; set; } = 4;
        public int Request { get; set; } = 5;
        public int Response { get; set; } = 6;
        public int BlobInformation { get; set; } = 7;
        public int BlobQuery { get; set; } = 8;
        public int BlobQueryResult { get; set; } = 9;
        public int BlobByRapidEngine { get; set; } = 10;
        public int BlobByRapidEngineNeedEcho { get; set; } = 11;
        public int BlobByRapidEngineEchoNotify { get; set; } = 12;
        public int BlobByRapidEngineToSpecialDevice { get; set; } = 13;
        public int GetClientTimeRequest { get; set; } = 14;
        public int GetClientTimeResponse { get; set; } = 15;

        /// <summary>
        /// The answers to the client's own requests: the client's receive queue pushes them into its
        /// response queue, where the waiting call picks them up.
        /// </summary>
        public override IList<int> PushKeyList
        {
            get { return new List<int> { this.Ack, this.Response }; }
        }
    }
}
