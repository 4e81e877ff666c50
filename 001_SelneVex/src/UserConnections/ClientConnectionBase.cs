using System.Net.Sockets;

using ESBasic;
using SelneVex.Core;

namespace UserConnections
{
    /// <summary>
    /// A connection key built with the handler its asynchronous queue hands messages to (none when null).
    /// </summary>
    internal abstract class ClientConnectionBase : ConnectionKey
    {
        protected ClientConnectionBase(NetworkStream stream, UserAddress address, CbGeneric<ConnectionKey, IMessage> messageHandler)
            : base(stream, address)
        {
            if (messageHandler != null)
            {
                this.AsynMessageQueue = new AsynMessageQueue(this, messageHandler);
            }
        }
    }
}
