/*
 * Declares a UDP socket that sends bytes to a peer endpoint through Send or Post and raises
 * received data together with an endpoint.
 */
using ESBasic;
using System.Net;

namespace UdpSending
{
    internal interface UdpSocket
    {
        void AddDataReceived(CbGeneric<IPEndPoint, byte[]> handler);
        void RemoveDataReceived(CbGeneric<IPEndPoint, byte[]> handler);
        void Initialize();
        void Send(byte[] data, IPEndPoint peer);
        void Post(byte[] data, IPEndPoint peer);
        void Dispose();
    }
}
