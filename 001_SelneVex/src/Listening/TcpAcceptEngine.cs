/*
 * Runs a polling loop that accepts TCP connections on one port and hands each one, as a
 * NetworkStream with its remote endpoint, to ClientConnected subscribers. Start opens the listener
 * and starts the base cycle engine, which calls DoDetect pass after pass. Each pass either sleeps
 * waitMs or accepts one socket, sets keep-alive and buffer sizes, and raises the event through
 * eventSafeTrigger, synchronously or asynchronously. On a non-passive engine each pass first
 * checks AuthorizationVerifier and the connection counter. It stops the listener while accepting
 * is not allowed and restarts it once accepting is allowed again.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using ESBasic;
using ESBasic.Helpers;
using ESBasic.Loggers;
using ESBasic.Threading.Engines;
using SelneVex;

namespace Listening
{
    /// <summary>
    /// Accepts TCP clients in a cycle, sets keep-alive and buffer sizes and raises ClientConnected.
    /// </summary>
    internal sealed class TcpAcceptEngine : BaseCycleEngine
    {
        private bool passiveServer = false;
        private TcpListener listener = null;
        private EventSafeTrigger eventSafeTrigger = new EventSafeTrigger(new EmptyAgileLogger(), StringHelpers.DecodeBase64Unicode("RQBTAEYAcgBhAG0AZQB3AG8AcgBrAC4ARQBuAGcAaQBuAGUALgBUAGMAcAAuAFMAZQByAHYAZQByAC4AQQBnAGkAbABlAFQAYwBwAEwAaQBzAHQAZQBuAGUAcgA="));
        private bool isListening = false;
        private int maxConnections = 10000;
        /// <summary>
        /// Must be set through SetConnectionCounter before Start on a non-passive engine, because
        /// DoDetect reads it on every pass.
        /// </summary>
        private IConnectionCounter connectionCounter;
        private int waitMs = 10;
        private bool asyncAccept = false;
        private int sendBufferSize = 8192;
        private int receiveBufferSize = 8192;

        public event CbGeneric<NetworkStream, EndPoint> ClientConnected;

        public TcpAcceptEngine(int port, bool passiveServer)
            : this(port, passiveServer, null)
        {
        }

        public TcpAcceptEngine(int port, bool passiveServer, string ip)
        {
            // The empty handler keeps ClientConnected non-null even when nothing else subscribes.
            this.ClientConnected += OnClientConnected;
            this.passiveServer = passiveServer;
            // A passive server gets no practical connection limit; otherwise the limit comes from
            // AuthorizationVerifier.
            this.maxConnections = passiveServer ? int.MaxValue : AuthorizationVerifier.MaxConnectionCount;
            if (ip != null)
            {
                listener = new TcpListener(IPAddress.Parse(ip), port);
            }
            else
            {
                listener = new TcpListener(IPAddress.Any, port);
            }
            // ReuseAddress follows the passiveServer flag, so only passive servers enable address
            // reuse.
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, passiveServer);
            if (!passiveServer)
            {
                AuthorizationVerifier.Verify();
            }
        }

        public bool IsListening()
        {
            return isListening;
        }

        public int GetMaxConnections()
        {
            return maxConnections;
        }

        public void SetConnectionCounter(IConnectionCounter counter)
        {
            connectionCounter = counter;
        }

        public void SetWaitMs(int value)
        {
            waitMs = value;
        }

        public bool IsAsyncAccept()
        {
            return asyncAccept;
        }

        public void SetAsyncAccept(bool value)
        {
            asyncAccept = value;
        }

        public int GetSendBufferSize()
        {
            return sendBufferSize;
        }

        public void SetSendBufferSize(int value)
        {
            sendBufferSize = value;
        }

        public int GetReceiveBufferSize()
        {
            return receiveBufferSize;
        }

        public void SetReceiveBufferSize(int value)
        {
            receiveBufferSize = value;
        }

        public override void Start()
        {
            listener.Start();
            isListening = true;
            // A zero span lets the base engine run DoDetect again right after each pass; the
            // pauses between passes come from the waitMs sleeps inside DoDetect.
            base.DetectSpanInSecs = 0;
            base.Start();
        }

        public override void Stop()
        {
            base.Stop();
            listener.Stop();
            isListening = false;
        }

        protected override bool DoDetect()
        {
            bool canAccept = true;
            if (!passiveServer)
            {
                canAccept = AuthorizationVerifier.IsValid && connectionCounter.GetConnectionCount() < maxConnections;
            }

            if (!canAccept)
            {
                if (isListening)
                {
                    listener.Stop();
                    isListening = false;
                }
                Thread.Sleep(waitMs);
                return true;
            }

            if (!isListening)
            {
                listener.Start();
                isListening = true;
            }

            // Pending is checked first, so AcceptSocket is called only when a client is already
            // waiting and does not block the loop.
            if (!listener.Pending())
            {
                Thread.Sleep(waitMs);
                return true;
            }

            Socket socket = listener.AcceptSocket();
            // Turns keep-alive on, with 20000 ms before the first probe and 2000 ms between
            // probes.
            byte[] keepAliveValues = GetKeepAliveValues(1, 20000, 2000);
            socket.IOControl(IOControlCode.KeepAliveValues, keepAliveValues, null);
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendBuffer, sendBufferSize);
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, receiveBufferSize);
            // The stream owns the socket, so closing the stream also closes the socket.
            NetworkStream stream = new NetworkStream(socket, true);
            if (asyncAccept)
            {
                eventSafeTrigger.ActionAsyn<NetworkStream, EndPoint>(StringHelpers.DecodeBase64Unicode(""), ClientConnected, stream, socket.RemoteEndPoint);
            }
            else
            {
                eventSafeTrigger.Action<NetworkStream, EndPoint>(StringHelpers.DecodeBase64Unicode(""), ClientConnected, stream, socket.RemoteEndPoint);
            }
            return true;
        }

        /// <summary>
        /// Builds the 12-byte input for the KeepAliveValues IOControl: three 32-bit integers in
        /// machine byte order, with the on/off flag at 0, the time at 4 and the interval at 8. For
        /// example, (1, 20000, 2000) on a little-endian machine gives 01 00 00 00, 20 4E 00 00, D0
        /// 07 00 00.
        /// </summary>
        public static byte[] GetKeepAliveValues(int onOff, int keepAliveTime, int keepAliveInterval)
        {
            byte[] values = new byte[12];
            BitConverter.GetBytes(onOff).CopyTo(values, 0);
            BitConverter.GetBytes(keepAliveTime).CopyTo(values, 4);
            BitConverter.GetBytes(keepAliveInterval).CopyTo(values, 8);
            return values;
        }

        private static void OnClientConnected(NetworkStream stream, EndPoint endPoint)
        {
        }
    }
}
