/*
 * Declares a disposable peer-to-peer server, set up on a given UDP port.
 */
using System;

namespace ESPlus.Rapid
{
    public interface IP2PServer : IDisposable
    {
        void Initialize(int udpPort);
    }
}
