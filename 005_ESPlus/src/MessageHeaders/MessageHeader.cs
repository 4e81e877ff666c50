/*
 * Declares a cloneable message header: sender and destination user IDs, message type and ID, and
 * client type.
 */
using SelneVex;
using System;

namespace MessageHeaders
{
    internal interface MessageHeader : ICloneable
    {
        string UserID { get; set; }
        string DestUserID { get; set; }
        Int32 MessageType { get; set; }
        Int32 MessageID { get; set; }

        ClientType GetClientType();
        void SetClientType(ClientType clientType);
    }
}
