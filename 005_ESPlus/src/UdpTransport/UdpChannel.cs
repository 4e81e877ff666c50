/*
 * Wraps one UDP socket per address family (IPv4 or IPv6) behind the UdpSocket interface, giving
 * sending, receiving and socket-option access. Callers register handlers for datagrams and errors,
 * then call Initialize, which starts an asynchronous receive loop; ReceiveCallback re-arms the
 * next receive and then hands each datagram to the handlers. Sending picks the IPv4 or IPv6 socket
 * from the destination's address family. A second channel can reuse another channel's socket and,
 * when that one already receives, gets its datagrams relayed instead of starting a second loop.
 * Dispose closes the sockets, which ends the receive loop.
 */
using ESBasic;
using ESBasic.Loggers;
using System;
using System.Net;
using System.Net.Sockets;

namespace UdpTransport
{
    /// <summary>
    /// 基于UdpClient的UDP通道，IPv4与IPv6各用一个UdpClient。
    /// </summary>
    internal class UdpChannel : UdpSending.UdpSocket
    {
        /// <summary>
        /// Each constructor fills only one of these two fields and leaves the other null, so the
        /// methods below check which one is present before using it.
        /// </summary>
        private UdpClient udpClientV4; //用于IPv4通讯
        private UdpClient udpClientV6; //用于IPv6通讯
        /// <summary>
        /// Raised from ReceiveCallback on the thread that completes the asynchronous receive, so
        /// handlers must not assume the caller's thread.
        /// </summary>
        private event CbGeneric<IPEndPoint, byte[]> RawDataArrived;
        private event CbGeneric<Exception> ExceptionOccured;

        protected IAgileLogger logger = null;
        /// <summary>
        /// Every logging call in this class checks this flag first; the logger itself stays null
        /// until SetLogger is given a value.
        /// </summary>
        private bool recordLog = false;//是否记录日志。
        /// <summary>
        /// Set by Initialize or by the sharing constructor; a true value makes Initialize return
        /// without starting another receive loop.
        /// </summary>
        private bool initialized = false;
        private object locker = new object();

        /// <summary>
        /// Binds to the port on every IPv4 address; port 0 lets the system pick one.
        /// </summary>
        public UdpChannel(int port) : this(new IPEndPoint(IPAddress.Any, port))
        {
        }

        /// <summary>
        /// Binds one client to the endpoint, in the slot of the endpoint's address family.
        /// </summary>
        public UdpChannel(IPEndPoint localEndPoint)
        {
            // Any family other than InterNetworkV6 goes into the IPv4 slot.
            if (localEndPoint.AddressFamily == AddressFamily.InterNetworkV6)
                this.udpClientV6 = new UdpClient(localEndPoint);
            else
                this.udpClientV4 = new UdpClient(localEndPoint);
        }

        /// <summary>
        /// Uses the shared channel's socket for the endpoint's address family. When the shared channel
        /// already receives, its datagrams and errors are handed on here instead of starting a second
        /// receive on the same socket.
        /// </summary>
        public UdpChannel(UdpChannel shared, IPEndPoint localEndPoint)
        {
            if (localEndPoint.AddressFamily == AddressFamily.InterNetworkV6)
                this.udpClientV6 = shared.udpClientV6;
            else
                this.udpClientV4 = shared.udpClientV4;
            // If the shared channel is not yet receiving, this channel stays uninitialized, and
            // its own Initialize will start a receive loop on the shared socket.
            if (shared.initialized)
            {
                this.initialized = true;
                // The lambdas read this channel's events when they fire, so handlers added here
                // later still receive. The shared channel relays datagrams from all of its
                // sockets, not only the family taken above.
                shared.AddDataReceived((ipe, data) => this.RawDataArrived?.Invoke(ipe, data));
                shared.AddErrorOccurred(e => this.ExceptionOccured?.Invoke(e));
            }
        }

        #region ===================实现UdpSocket API==

        public void AddDataReceived(CbGeneric<IPEndPoint, byte[]> handler)
        {
            this.RawDataArrived += handler;
        }

        public void RemoveDataReceived(CbGeneric<IPEndPoint, byte[]> handler)
        {
            this.RawDataArrived -= handler;
        }

        public void AddErrorOccurred(CbGeneric<Exception> handler)
        {
            this.ExceptionOccured += handler;
        }

        public void RemoveErrorOccurred(CbGeneric<Exception> handler)
        {
            this.ExceptionOccured -= handler;
        }

        public bool GetDontFragment()
        {
            // Only the IPv4 socket has this setting here; with no IPv4 socket the result is false.
            return this.udpClientV4 != null && this.udpClientV4.DontFragment;
        }

        public void SetDontFragment(bool value)
        {
            // An IPv6-only channel ignores the call.
            if (this.udpClientV4 == null)
                return;

            this.udpClientV4.DontFragment = value;
        }

        public int GetLocalPort()
        {
            // The IPv4 socket wins when both exist; 0 means no bound socket was found.
            if (this.udpClientV4 != null && this.udpClientV4.Client != null)
                return ((IPEndPoint)this.udpClientV4.Client.LocalEndPoint).Port;
            else if (this.udpClientV6 != null && this.udpClientV6.Client != null)
                return ((IPEndPoint)this.udpClientV6.Client.LocalEndPoint).Port;
            return 0;
        }

        public IPAddress GetLocalAddress()
        {
            // With the port-only constructor this returns IPAddress.Any, not a concrete interface
            // address.
            if (this.udpClientV4 != null)
                return ((IPEndPoint)this.udpClientV4.Client.LocalEndPoint).Address;
            else if (this.udpClientV6 != null)
                return ((IPEndPoint)this.udpClientV6.Client.LocalEndPoint).Address;
            return null;
        }


        public IAgileLogger GetLogger()
        {
            return this.logger;
        }

        public void SetLogger(IAgileLogger value)
        {
            // A null value is ignored, so the previous logger stays in place.
            if (value == null)
            {
                return;
            }
            this.logger = value;
        }

        public bool GetLogEnabled()
        {
            return this.recordLog;
        }

        public void SetLogEnabled(bool value)
        {
            this.recordLog = value;
        }

        public void SetSocketOptionBool(SocketOptionLevel socketOptionLevel, SocketOptionName socketOptionName, bool value)
        {
            // Both sockets share one try, so a failure on the IPv4 socket skips the IPv6 one; the
            // exception never reaches the caller and is logged only when logging is enabled.
            try
            {
                if (this.udpClientV4 != null)
                    this.udpClientV4.Client.SetSocketOption(socketOptionLevel, socketOptionName, value);

                if (this.udpClientV6 != null)
                    this.udpClientV6.Client.SetSocketOption(socketOptionLevel, socketOptionName, value);
            }
            catch (Exception ee)
            {
                if (this.recordLog) this.logger.Log(ee, "设置SocketOption发生异常:", ErrorLevel.Standard);
            }
        }

        public void SetSocketOptionBytes(SocketOptionLevel socketOptionLevel, SocketOptionName socketOptionName, byte[] optionValue)
        {
            // Same pattern as SetSocketOptionBool, with a byte-array option value.
            try
            {
                if (this.udpClientV4 != null)
                    this.udpClientV4.Client.SetSocketOption(socketOptionLevel, socketOptionName, optionValue);

                if (this.udpClientV6 != null)
                    this.udpClientV6.Client.SetSocketOption(socketOptionLevel, socketOptionName, optionValue);
            }
            catch (Exception ee)
            {
                if (this.recordLog) this.logger.Log(ee, "设置SocketOption发生异常:", ErrorLevel.Standard);
            }
        }

        public void SetSocketOptionInt(SocketOptionLevel socketOptionLevel, SocketOptionName socketOptionName, int optionValue)
        {
            // Same pattern as SetSocketOptionBool, with an integer option value.
            try
            {
                if (this.udpClientV4 != null)
                    this.udpClientV4.Client.SetSocketOption(socketOptionLevel, socketOptionName, optionValue);

                if (this.udpClientV6 != null)
                    this.udpClientV6.Client.SetSocketOption(socketOptionLevel, socketOptionName, optionValue);
            }
            catch (Exception ee)
            {
                if (this.recordLog) this.logger.Log(ee, "设置SocketOption发生异常:", ErrorLevel.Standard);
            }
        }

        public void SetSocketOptionObject(SocketOptionLevel socketOptionLevel, SocketOptionName socketOptionName, object optionValue)
        {
            // Same pattern as SetSocketOptionBool, with an object option value.
            try
            {
                if (this.udpClientV4 != null)
                    this.udpClientV4.Client.SetSocketOption(socketOptionLevel, socketOptionName, optionValue);

                if (this.udpClientV6 != null)
                    this.udpClientV6.Client.SetSocketOption(socketOptionLevel, socketOptionName, optionValue);
            }
            catch (Exception ee)
            {
                if (this.recordLog) this.logger.Log(ee, "设置SocketOption发生异常:", ErrorLevel.Standard);
            }
        }
        #endregion

        #region === IOControl
        /// <summary>
        /// With both sockets present the IPv6 result overwrites the IPv4 one; if the IPv4 call
        /// returns 4 and the IPv6 call throws, 4 is returned. With no socket, or a failure on the
        /// first one, the result is 0.
        /// </summary>
        public int IOControlWithBuffers(IOControlCode ioControlCode, byte[] optionInValue, byte[] optionOutValue)
        {
            int result = 0;
            try
            {
                if (this.udpClientV4 != null)
                    result = this.udpClientV4.Client.IOControl(ioControlCode, optionInValue, optionOutValue);

                if (this.udpClientV6 != null)
                    result = this.udpClientV6.Client.IOControl(ioControlCode, optionInValue, optionOutValue);
            }
            catch (Exception ee)
            {
                if (this.recordLog) this.logger.Log(ee, "IOControl时发生异常:", ErrorLevel.Standard);
            }

            return result;
        }
        /// <summary>
        /// Same as IOControlWithBuffers, but takes the control code as a raw integer.
        /// </summary>
        public int IOControlWithCode(int ioControlCode, byte[] optionInValue, byte[] optionOutValue)
        {
            int result = 0;
            try
            {
                if (this.udpClientV4 != null)
                    result = this.udpClientV4.Client.IOControl(ioControlCode, optionInValue, optionOutValue);

                if (this.udpClientV6 != null)
                    result = this.udpClientV6.Client.IOControl(ioControlCode, optionInValue, optionOutValue);
            }
            catch (Exception ee)
            {
                if (this.recordLog) this.logger.Log(ee, "IOControl时发生异常:", ErrorLevel.Standard);
            }

            return result;
        }
        #endregion

        /// <summary>
        /// 开始接收UDP数据。
        /// 接收时的异常通过AddErrorOccurred注册的回调通知。
        /// </summary>
        public void Initialize()
        {
            // The lock ensures that concurrent calls start at most one receive loop per channel.
            lock (this.locker)
            {
                if (this.initialized)
                {
                    return;
                }
                // Failures here are absorbed by SetSocketOptionBool, so they do not stop receiving
                // from starting.
                this.SetSocketOptionBool(SocketOptionLevel.Udp, SocketOptionName.Debug, true);
                this.SetDontFragment(false);

                // The client is passed as the async state so ReceiveCallback knows which socket
                // completed and can re-arm the same one.
                if (this.udpClientV4 != null)
                    this.udpClientV4.BeginReceive(new AsyncCallback(this.ReceiveCallback), this.udpClientV4);
                if (this.udpClientV6 != null)
                    this.udpClientV6.BeginReceive(new AsyncCallback(this.ReceiveCallback), this.udpClientV6);

                // Set only after both receives have started; if BeginReceive throws, the exception
                // leaves the lock and the channel stays uninitialized, so Initialize can be tried
                // again.
                this.initialized = true;
            }
        }

        /// <summary>
        /// Completes one receive and starts the next, so the loop keeps running until the socket is
        /// closed.
        /// </summary>
        private void ReceiveCallback(IAsyncResult ar)
        {
            UdpClient udpClient = (UdpClient)ar.AsyncState;
            // EndReceive fills this with the endpoint the datagram came from, and handlers get
            // that endpoint as their first argument.
            IPEndPoint localIpep = null;
            byte[] receiveBytes = null;
            try
            {
                //这里会抛出异常
                receiveBytes = udpClient.EndReceive(ar, ref localIpep);
                // The next receive is posted before handlers run, so a slow handler does not hold
                // up the socket, and handlers may overlap for successive datagrams.
                udpClient.BeginReceive(new AsyncCallback(this.ReceiveCallback), udpClient);
            }
            catch (Exception e)
            {
                // A closed socket ends the loop quietly, without raising the error event or
                // re-arming.
                if (e is ObjectDisposedException)
                {
                    return;
                }
                if (this.ExceptionOccured != null)
                {
                    this.ExceptionOccured(e);
                }
                // After the error handlers, the receive loop is started again on this socket.
                try
                {
                    // This also covers the case where EndReceive succeeded but the first re-arm
                    // threw; the datagram is still delivered below.
                    udpClient.BeginReceive(new AsyncCallback(this.ReceiveCallback), udpClient);
                }
                catch (Exception ee)
                {
                    // If this re-arm fails too, the loop on this socket stops; only non-dispose
                    // failures are logged, and only when logging is enabled.
                    if (!(ee is ObjectDisposedException) && this.recordLog) this.logger.Log(ee, "BeginReceive发生异常:", ErrorLevel.Standard);
                }
            }

            // Delivery sits outside the try, so an exception from a handler is not caught by this
            // method.
            if (receiveBytes != null && this.RawDataArrived != null)
            {
                this.RawDataArrived(localIpep, receiveBytes);
            }
        }

        #region === 发送数据

        public void Send(byte[] bytes, IPEndPoint remoteEP)
        {
            // Every family other than InterNetwork is sent through the IPv6 socket; a missing
            // socket for the chosen family throws NotSupportedException.
            if (System.Net.Sockets.AddressFamily.InterNetwork != remoteEP.AddressFamily)
            {
                if (this.udpClientV6 == null)
                    throw new NotSupportedException("目标地址为 IPv4 地址，无对应的发送 Socket。");
                this.udpClientV6.Send(bytes, bytes.Length, remoteEP);
                return;
            }

            if (this.udpClientV4 == null)
                throw new NotSupportedException("目标地址为 IPv6 地址，无对应的发送 Socket。");
            this.udpClientV4.Send(bytes, bytes.Length, remoteEP);
        }

        /// <summary>
        /// Same routing as Send, but starts an asynchronous send with no callback, so completion
        /// and any later send error are not observed here.
        /// </summary>
        public void Post(byte[] bytes, IPEndPoint remoteEP)
        {
            if (System.Net.Sockets.AddressFamily.InterNetwork != remoteEP.AddressFamily)
            {
                if (this.udpClientV6 == null)
                    throw new NotSupportedException("目标地址为 IPv4 地址，无对应的发送 Socket。");
                this.udpClientV6.BeginSend(bytes, bytes.Length, remoteEP, null, null);
                return;
            }

            if (this.udpClientV4 == null)
                throw new NotSupportedException("目标地址为 IPv6 地址，无对应的发送 Socket。");
            this.udpClientV4.BeginSend(bytes, bytes.Length, remoteEP, null, null);
        }
        #endregion

        #region === 结束
        /// <summary>
        /// A channel built from a shared one holds the same UdpClient, so closing here also closes
        /// that socket for the other channel; any pending receive then ends through the
        /// ObjectDisposedException path in ReceiveCallback.
        /// </summary>
        public void Dispose()
        {
            if (this.udpClientV4 != null)
            {
                this.udpClientV4.Close();
            }

            if (this.udpClientV6 != null)
            {
                this.udpClientV6.Close();
            }
        }
        #endregion
    }
}
