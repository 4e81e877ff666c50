using System.Collections.Generic;

namespace Callbacks
{
    /// <summary>
    /// Keeps, per calling instance, the address and port it is to be called back on.
    /// </summary>
    internal class CallbackRegistry
    {
        private Dictionary<int, SelneVex.AgileIPE> addresses = new Dictionary<int, SelneVex.AgileIPE>();

        public void Register(int instanceID, string ip, int port)
        {
            this.addresses[instanceID] = new SelneVex.AgileIPE(ip, port);
        }
    }
}
