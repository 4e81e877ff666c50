/*
 * Declares a disposable P2P server that is initialised with a UDP port.
 */
using System;

namespace ESPlus.Rapid
{
    public interface IP2PServer : IDisposable
    {
        void Initialize(int udpPort);
    }
}
