using System;
using System.IO;
using System.Net;
using Messages;
using Transport;

namespace SecureSocketServer
{
    /// <summary>
    /// One accepted connection of the binary transport: its stream, the bytes read so far and the
    /// complete messages taken from them. The buffer grows up to the longest message allowed.
    /// </summary>
    internal class ClientSession : IConnection
    {
        private readonly Stream stream;
        private readonly SslServer reader;
        private readonly IPEndPoint remoteEndPoint;
        private readonly int maxMessageLength;
        private readonly object sendLocker = new object();
        private readonly MessageQueue messageQueue = new MessageQueue();
        private byte[] buffer;
        private int offset;
        private bool closed;

        public ClientSession(Stream stream, int bufferSize, SslServer reader, IPEndPoint remoteEndPoint, int maxMessageLength, int uncompletedSendingCount4Busy)
        {
            this.stream = stream;
            this.buffer = new byte[bufferSize];
            this.reader = reader;
            this.remoteEndPoint = remoteEndPoint;
            this.maxMessageLength = maxMessageLength;
            this.LastActiveTime = DateTime.Now;
        }

        public ChannelStatus Status { get; set; }
        public SelneVex.ClientType ClientType { get; set; }
        public DateTime LastActiveTime { get; set; }

        public Stream GetStream() => this.stream;
        public byte[] GetBuffer() => this.buffer;
        public int GetOffset() => this.offset;
        public int GetRemaining() => this.buffer.Length - this.offset;
        public IPEndPoint GetRemoteEndPoint() => this.remoteEndPoint;
        public bool IsClosed() => this.closed;
        public bool IsSecure() => this.stream is System.Net.Security.SslStream;
        public bool IsDisconnectRequested() => false;
        public MessageQueue GetMessageQueue() => this.messageQueue;

        /// <summary>
        /// The buffer is full and can't grow: a message longer than allowed is arriving.
        /// </summary>
        public bool IsBufferOverflow() => this.offset == this.buffer.Length;

        public void OnBytesRead(int count)
        {
            this.offset += count;
        }

        /// <summary>
        /// Takes the next complete message out of the buffer, or null when none is complete yet.
        /// </summary>
        public Message NextMessage()
        {
            int consumed;
            Message message = this.reader.Read(this.buffer, this.offset, out consumed);
            if (message == null)
            {
                if (this.offset == this.buffer.Length && this.buffer.Length < this.maxMessageLength)
                {
                    Array.Resize(ref this.buffer, Math.Min(this.buffer.Length * 2, this.maxMessageLength));
                }
                return null;
            }
            Buffer.BlockCopy(this.buffer, consumed, this.buffer, 0, this.offset - consumed);
            this.offset -= consumed;
            return message;
        }

        public void Send(byte[] data)
        {
            lock (this.sendLocker)
            {
                this.stream.Write(data, 0, data.Length);
            }
        }

        public void Close()
        {
            this.closed = true;
            this.stream.Dispose();
        }
    }

    /// <summary>
    /// Hands a session's messages to its handler one at a time, in order, off the reading thread.
    /// </summary>
    internal class MessageQueue
    {
        private readonly System.Collections.Generic.Queue<Message> messages = new System.Collections.Generic.Queue<Message>();
        private bool running;

        public System.Action<Message> Handler { get; set; }

        public void Activate()
        {
        }

        public void Enqueue(Message message)
        {
            lock (this.messages)
            {
                this.messages.Enqueue(message);
                if (this.running)
                {
                    return;
                }
                this.running = true;
            }
            System.Threading.ThreadPool.QueueUserWorkItem(state => this.Drain());
        }

        private void Drain()
        {
            while (true)
            {
                Message message;
                lock (this.messages)
                {
                    if (this.messages.Count == 0)
                    {
                        this.running = false;
                        return;
                    }
                    message = this.messages.Dequeue();
                }
                this.Handler(message);
            }
        }
    }
}
