using System;
using System.Net;
using UdpTransport;

namespace P2PSessionHandlers
{
    /// <summary>
    /// The server's P2P UDP port (the server port + 1). A client's P2P channel manager sends it a
    /// 4-byte probe and learns from the 4-byte answer the public UDP port the server saw it on.
    /// </summary>
    internal class P2PServerHost : ESPlus.Rapid.IP2PServer
    {
        private UdpChannel udpChannel;

        public void Initialize(int udpPort)
        {
            this.udpChannel = new UdpChannel(udpPort);
            this.udpChannel.AddDataReceived(this.OnDataReceived);
            this.udpChannel.Initialize();
        }

        private void OnDataReceived(IPEndPoint remoteEndPoint, byte[] data)
        {
            // The probe is one Int32; the answer is the port it came from, also one Int32.
            if (data.Length != 4)
            {
                return;
            }
            this.udpChannel.Send(BitConverter.GetBytes(remoteEndPoint.Port), remoteEndPoint);
        }

        public void Dispose()
        {
            if (this.udpChannel != null)
            {
                this.udpChannel.Dispose();
            }
        }
    }
}
