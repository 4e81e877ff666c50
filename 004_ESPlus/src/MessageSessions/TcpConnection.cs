using System;
using System.Net;
using System.Net.Sockets;
using DelimitedReading;
using Handlers;
using SecureSocketServer;
using SelneVex;
using Transport;

namespace TcpChannels
{
    /// <summary>
    /// One accepted connection of the text transport: its frames are cut from the stream at the
    /// contract's end token, and what is sent on it goes out as a frame of the message handler.
    /// </summary>
    internal class TcpConnection : IConnection
    {
        private readonly DelimitedReceiver receiver;
        private readonly MessageHandler messageHandler;
        private readonly IPEndPoint remoteEndPoint;
        private readonly object sendLocker = new object();

        public TcpConnection(ReceiveSource channel, IPEndPoint remoteEndPoint, MessageHandler messageHandler)
        {
            this.receiver = new DelimitedReceiver(channel, null, null);
            this.remoteEndPoint = remoteEndPoint;
            this.messageHandler = messageHandler;
            this.LastActiveTime = DateTime.Now;
        }

        public ChannelStatus Status { get; set; }
        public ClientType ClientType { get; set; }
        public DateTime LastActiveTime { get; set; }

        public NetworkStream GetNetworkStream() => this.receiver.NetStream;
        public byte[] GetBuffer() => this.receiver.GetBuffer();
        public int GetReadOffset() => this.receiver.GetFilledLength();
        public int GetReadCount() => this.receiver.GetFreeSpace();
        public void OnDataRead(int count) => this.receiver.Advance(count);
        public string TakeNextMessage() => this.receiver.ReadUntilDelimiter();
        public bool IsBufferFull() => this.receiver.IsFull();
        public IPEndPoint GetRemoteEndPoint() => this.remoteEndPoint;
        public bool IsClosed() => this.receiver.NetStreamDisposed;

        public void Send(byte[] data)
        {
            byte[] frame = this.messageHandler.ToFrame(data);
            lock (this.sendLocker)
            {
                this.receiver.NetStream.Write(frame, 0, frame.Length);
            }
        }

        public void Close()
        {
            this.receiver.DisposeNetStream();
        }
    }
}
