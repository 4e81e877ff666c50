/*
 * Relays raw TCP traffic between clients and one backend address. Initialize listens on Port, and
 * for each accepted client OnNewClient opens its own connection to ServerIP and ServerPort. It
 * wraps both streams in a ConnectionPair keyed by the client endpoint and starts two read loops,
 * one per direction. Each loop writes what it read to the other side, counts the bytes, raises
 * DataTransfered and posts its next read. A closed side or any failure ends in ClosePair, which
 * removes the pair, disposes it and raises ConnectionPairDisposed. ServerIP, ServerPort and Port
 * must be set before Initialize.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Threading;

using ESBasic;
using ESBasic.ObjectManagement.Managers;
using ESBasic.Loggers;

using Listening;
using TcpConnecting;


namespace SelneVex.Engine.Tcp
{
    public class TCPProxy
    {
        static TCPProxy()
        {
        }
        public TCPProxy() { }

        /// <summary>
        /// Sets the listening port and backend address; the parameterless constructor leaves these
        /// to the properties.
        /// </summary>
        public TCPProxy(int _port, string _serverIP, int _serverPort)
        {
            this._port = _port;
            this._serverIP = _serverIP;
            this._serverPort = _serverPort;
        }

        private TcpAcceptEngine _clientAcceptor;
        /// <summary>
        /// Backing delegates for the three events. They are raised directly from I/O callbacks, so
        /// handlers run on those threads, and an exception thrown by a DataTransfered handler
        /// closes the pair.
        /// </summary>
        private CbGeneric<ConnectionPair> dataTransfered;
        private CbGeneric<ConnectionPair> ConnectionPairSetUp;
        private CbGeneric<IPEndPoint> ConnectionPairReleased;

        /// <summary>
        /// Live pairs keyed by client endpoint, shared by the accept callback, both read loops and
        /// the public lookup methods.
        /// </summary>
        private ObjectManager<IPEndPoint, ConnectionPair> _connectionPairs = new ObjectManager<IPEndPoint, ConnectionPair>();
        
        private string _serverIP;
        private int _serverPort;
        private int _port;
        /// <summary>
        /// Buffer sizes are in bytes, 8 KiB each by default. They are read when each ConnectionPair
        /// is created, so a change affects only pairs created afterwards.
        /// </summary>
        private int _proxyBufferSize = 1024 * 8;
        private int _clientBufferSize = 1024 * 8;
        IAgileLogger log = new EmptyAgileLogger();
        private int _writeTimeoutInMSecs = -1;//写数据到Server的超时时间。

        public event CbGeneric<ConnectionPair> DataTransfered
        {
            add
            {
                // Lock-free subscribe: builds the combined delegate from a snapshot and swaps it
                // in only if the field still holds that snapshot. If another thread changed the
                // field first, CompareExchange returns the newer value and the loop retries from
                // it.
                CbGeneric<ConnectionPair> oldEvent;
                CbGeneric<ConnectionPair> newEvent = dataTransfered;
                do
                {
                    oldEvent = newEvent;
                    CbGeneric<ConnectionPair> newEvent2 = (CbGeneric<ConnectionPair>)Delegate.Combine(oldEvent, value);
                    newEvent = Interlocked.CompareExchange<CbGeneric<ConnectionPair>>(ref dataTransfered, newEvent2, oldEvent);
                }
                while (newEvent != oldEvent);
            }
            remove
            {
                // Same retry loop using Delegate.Remove; removing a handler that is not subscribed
                // leaves the delegate list as it was.
                CbGeneric<ConnectionPair> oldEvent;
                CbGeneric<ConnectionPair> newEvent = dataTransfered;
                do
                {
                    oldEvent = newEvent;
                    CbGeneric<ConnectionPair> newEvent2 = (CbGeneric<ConnectionPair>)Delegate.Remove(oldEvent, value);
                    newEvent = Interlocked.CompareExchange<CbGeneric<ConnectionPair>>(ref dataTransfered, newEvent2, oldEvent);
                }
                while (newEvent != oldEvent);
            }
        }

        /// <summary>
        /// 当一个新的客户端连接到来时产生。
        /// </summary>
        public event CbGeneric<ConnectionPair> ConnectionPairCreated
        {
            // Same compare-and-swap retry pattern as DataTransfered, applied to
            // ConnectionPairSetUp.
            add
            {
                CbGeneric<ConnectionPair> oldEvent;
                CbGeneric<ConnectionPair> newEvent = ConnectionPairSetUp;
                do
                {
                    oldEvent = newEvent;
                    CbGeneric<ConnectionPair> newEvent2 = (CbGeneric<ConnectionPair>)Delegate.Combine(oldEvent, value);
                    newEvent = Interlocked.CompareExchange<CbGeneric<ConnectionPair>>(ref ConnectionPairSetUp, newEvent2, oldEvent);
                }
                while (newEvent != oldEvent);
            }
            remove
            {
                CbGeneric<ConnectionPair> oldEvent;
                CbGeneric<ConnectionPair> newEvent = ConnectionPairSetUp;
                do
                {
                    oldEvent = newEvent;
                    CbGeneric<ConnectionPair> newEvent2 = (CbGeneric<ConnectionPair>)Delegate.Remove(oldEvent, value);
                    newEvent = Interlocked.CompareExchange<CbGeneric<ConnectionPair>>(ref ConnectionPairSetUp, newEvent2, oldEvent);
                }
                while (newEvent != oldEvent);
            }
        }

        public event CbGeneric<IPEndPoint> ConnectionPairDisposed
        {
            // Same compare-and-swap retry pattern, applied to ConnectionPairReleased.
            add
            {
                CbGeneric<IPEndPoint> oldEvent;
                CbGeneric<IPEndPoint> newEvent = ConnectionPairReleased;
                do
                {
                    oldEvent = newEvent;
                    CbGeneric<IPEndPoint> newEvent2 = (CbGeneric<IPEndPoint>)Delegate.Combine(oldEvent, value);
                    newEvent = Interlocked.CompareExchange<CbGeneric<IPEndPoint>>(ref ConnectionPairReleased, newEvent2, oldEvent);
                }
                while (newEvent != oldEvent);
            }
            remove
            {
                CbGeneric<IPEndPoint> oldEvent;
                CbGeneric<IPEndPoint> newEvent = ConnectionPairReleased;
                do
                {
                    oldEvent = newEvent;
                    CbGeneric<IPEndPoint> newEvent2 = (CbGeneric<IPEndPoint>)Delegate.Remove(oldEvent, value);
                    newEvent = Interlocked.CompareExchange<CbGeneric<IPEndPoint>>(ref ConnectionPairReleased, newEvent2, oldEvent);
                }
                while (newEvent != oldEvent);
            }
        }

        

        public IAgileLogger AgileLogger
        {
            set
            {
                log = value;
            }
        }

        public string ServerIP
        {
            get { return _serverIP; }
            set { _serverIP = value; }
        }

        public int ServerPort
        {
            get { return _serverPort; }
            set { _serverPort = value; }
        }

        public int Port
        {
            get { return _port; }
            set { _port = value; }
        }

        public int ProxyBufferSize
        {
            get { return _proxyBufferSize; }
            set { _proxyBufferSize = value; }
        }

        public int ClientBufferSize
        {
            get { return _clientBufferSize; }
            set { _clientBufferSize = value; }
        }

        /// <summary>
        /// 写数据到Server的超时时间。
        /// </summary>
        public int WriteTimeoutInMSecs
        {
            get { return _writeTimeoutInMSecs; }
            set { _writeTimeoutInMSecs = value; }
        }

        public int ConnectionCount
        {
            get
            {
                return this._connectionPairs.Count;
            }
        }
        /// <summary>
        /// Each call creates and starts a new acceptor on Port and routes its accepted connections
        /// to OnNewClient.
        /// </summary>
        public void Initialize()
        {
            _clientAcceptor = new TcpAcceptEngine(_port, false);
            _clientAcceptor.ClientConnected += new CbGeneric<NetworkStream, EndPoint>(this.OnNewClient);
            _clientAcceptor.Start();
        }

        /// <summary>
        /// 新client连接过来时的处理
        /// </summary>
        /// <param name="_clientStream"></param>
        /// <param name="_client"></param>
        internal void OnNewClient(NetworkStream _clientStream, EndPoint _client)
        {
            _clientStream.WriteTimeout = _writeTimeoutInMSecs; //-1代表永远等待，这时大批量写数据会导致连提下来
            NetworkStream _serverStream = null;
            TcpConnection tcpClient = null;
            try
            {
                // The backend connection is opened inside the accept callback, before any client
                // data is read.
                tcpClient = new TcpConnection(_serverIP, _serverPort);
                _serverStream = tcpClient.Connect();
                _serverStream.WriteTimeout = _writeTimeoutInMSecs;
            }
            catch (Exception ex)
            {
                // If the backend cannot be reached, the client is simply closed: no pair is
                // recorded and no event is raised.
                _clientStream.Close();
                _clientStream.Dispose();
                log.Log(ex, StringHelpers.DecodeBase64Unicode("VABDAFAAUAByAG8AeAB5AC4AYQBnAGkAbABlAFQAYwBwAEwAaQBzAHQAZQBuAGUAcgBfAFQAYwBwAEMAbwBuAG4AZQBjAHQAaQBvAG4ARQBzAHQAYQBiAGwAaQBzAGgAZQBkACAADk4fd55bDWehUmhW+l7LenQAYwBwAN6PpWP2ZQ=="), ErrorLevel.Standard);
                return;
            }
            // The pair also records the local port of its backend connection.
            ConnectionPair connectionPair = new ConnectionPair(_clientStream, _serverStream, (IPEndPoint)_client,
                                    _proxyBufferSize, _clientBufferSize, tcpClient.GetLocalPort());

            try
            {
                this._connectionPairs.Add(connectionPair.ClientIPE, connectionPair);
                // ConnectionPairCreated handlers run before either read loop starts, so they see
                // the pair before any data flows.
                if (this.ConnectionPairSetUp != null)
                {
                    this.ConnectionPairSetUp(connectionPair);
                }

                // Starts the client-to-server and server-to-client loops. Each keeps one read
                // pending on its own buffer, so the two directions progress independently.
                connectionPair.ClientStream.BeginRead(connectionPair.ClientBuffer, 0, connectionPair.ClientBuffer.Length,
                                new AsyncCallback(_requestReceived), connectionPair);
                connectionPair.ProxyStream.BeginRead(connectionPair.ProxyBuffer, 0, connectionPair.ProxyBuffer.Length,
                    new AsyncCallback(_responseReceived), connectionPair);
            }
            catch (Exception ex)
            {
                // If registration, a handler or starting a read fails, the pair is removed and
                // disposed, and ConnectionPairDisposed is raised even if ConnectionPairCreated was
                // never raised for it.
                this.ClosePair(connectionPair);
                log.Log(ex, "", ErrorLevel.Standard);
            }
        }

        /// <summary>
        /// _requestReceived
        /// </summary>
        /// <param name="IAR"></param>
        private void _requestReceived(IAsyncResult IAR)
        {
            // Client-to-server direction: forwards each chunk the client sent, then re-arms the
            // client read.
            ConnectionPair connectionPair = (ConnectionPair)IAR.AsyncState;
            
            try
            {
               int read = connectionPair.ClientStream.EndRead(IAR);
               // Zero bytes means the client closed its side; the whole pair is closed, server
               // side included.
               if (read == 0)
                {
                    this.ClosePair(connectionPair);
                    return;
                }

                // The write is synchronous, so the next client read is not posted until the server
                // side has taken this chunk. At the default of -1 this can wait indefinitely;
                // otherwise a timeout surfaces as an exception that closes the pair.
                connectionPair.ProxyStream.Write(connectionPair.ClientBuffer, 0, read);
                connectionPair.BytesFromClient += (uint)read;

                // DataTransfered fires once per forwarded chunk, after the byte counter is
                // updated, in both directions.
                if (this.dataTransfered != null)
                {
                    this.dataTransfered(connectionPair);
                }
                connectionPair.ClientStream.BeginRead(connectionPair.ClientBuffer, 0, connectionPair.ClientBuffer.Length,
                    new AsyncCallback(_requestReceived), connectionPair);
            }
            catch (Exception)
            {
                // Failures in this direction close the pair without logging.
                this.ClosePair(connectionPair);
            }
        }
        private void _responseReceived(IAsyncResult IAR)
        {
            // Server-to-client direction, mirroring _requestReceived with the proxy buffer and
            // BytesFromServer.
            ConnectionPair connectionPair = (ConnectionPair)IAR.AsyncState;
            try
            {
                int read = connectionPair.ProxyStream.EndRead(IAR);
                if (read == 0)
                {
                    this.ClosePair(connectionPair);
                    return;
                }

                // Blocks until the client side takes the chunk, bounded by the same write timeout.
                connectionPair.ClientStream.Write(connectionPair.ProxyBuffer, 0, read);
                connectionPair.BytesFromServer += (uint)read;

                if (this.dataTransfered != null)
                {
                    this.dataTransfered(connectionPair);
                }

                connectionPair.ProxyStream.BeginRead(connectionPair.ProxyBuffer, 0, connectionPair.ProxyBuffer.Length,
                    new AsyncCallback(_responseReceived), connectionPair);
            }
            catch (Exception ex)
            {
                // Unlike the client direction, failures here are also logged.
                this.ClosePair(connectionPair);

                log.Log(ex, StringHelpers.DecodeBase64Unicode("VABDAFAAUAByAG8AeAB5AC4ATwBuAFIAZQBhAGwAUwBlAHIAdgBlAHIARABhAHQAYQA="), ErrorLevel.Standard);
            }
        }

        /// <summary>
        /// Shared teardown for both loops, failed setup and CloseConnection. The pair is removed by
        /// its client endpoint before disposal, and that endpoint is what ConnectionPairDisposed
        /// handlers receive.
        /// </summary>
        private void ClosePair(ConnectionPair connectionPair)
        {
            this._connectionPairs.Remove(connectionPair.ClientIPE);

            connectionPair.Dispose();
            if (this.ConnectionPairReleased != null)
            {
                this.ConnectionPairReleased(connectionPair.ClientIPE);
            }
        }

        /// <summary>
        /// 获得当前的客户端列表。
        /// </summary>
        /// <returns></returns>
        public List<IPEndPoint> GetClientList()
        {
            // Lists the client endpoints of the pairs currently registered.
            return this._connectionPairs.GetKeyList();
        }

        /// <summary>
        /// 强行断开与指定客户端的连接。
        /// </summary>
        /// <param name="clientIPE"></param>
        public void CloseConnection(IPEndPoint clientIPE)
        {
            // An endpoint with no registered pair is ignored.
            ConnectionPair connectionPair = this._connectionPairs.Get(clientIPE);
            if (connectionPair != null)
            {
                this.ClosePair(connectionPair);
            }
        }

        /// <summary>
        /// 获得指定客户端Connection对。
        /// </summary>
        /// <param name="clientIPE"></param>
        /// <returns></returns>
        public ConnectionPair GetConnectionPair(IPEndPoint clientIPE)
        {
            // CloseConnection treats a null result from this same lookup as an unknown endpoint.
            return this._connectionPairs.Get(clientIPE);
        }
    }

    
}
