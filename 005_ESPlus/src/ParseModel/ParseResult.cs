/*
 * Carries the outcome of parsing one datagram: the sender endpoint, the decoded message if any,
 * and a classification, from which IsValid is derived rather than stored.
 */
using System.Net;

namespace ParseModel
{
    class ParseResult
    {
        IPEndPoint endpoint;
        /// <summary>
        /// ParseMessage leaves this null on every rejection path, so check IsValid before using it.
        /// </summary>
        PacketMessages.Message payload = null;
        SelneVex.Core.MessageInvalidType invalidType;

        public System.Net.IPEndPoint Endpoint
        {
            get { return endpoint; }
            set { endpoint = value; }
        }

        public PacketMessages.Message Payload
        {
            get { return payload; }
            set { payload = value; }
        }

        public SelneVex.Core.MessageInvalidType InvalidType
        {
            get { return invalidType; }
            set { invalidType = value; }
        }

        public bool IsValid
        {
            get { return invalidType == SelneVex.Core.MessageInvalidType.Valid; }
        }
    }
}
