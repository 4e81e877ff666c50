/*
 * Sets up peer-to-peer UDP channels for a client and tracks one P2PChannelState per peer session.
 * Initialize opens a UDP socket and probes the server. The server's four-byte reply gives the
 * public port, and then the reliable UDP engine starts on that socket and the ready handlers run.
 * The engine's session open and close events fill and empty channelStates, which is keyed by
 * session id, and they raise P2PChannelOpened and P2PChannelClosed. Sends, liveness checks and
 * channel removal look up that dictionary and go through the engine. The endpoint, settings and
 * logger setters must run before Initialize, because the probe and StartEngine read them.
 */
using ESBasic;
using ESBasic.Loggers;
using ESBasic.ObjectManagement.Managers;
using SelneVex;
using SelneVex.Core;
using SelneVex.Engine.Udp.Reliable;
using ESPlus.Application.P2PSession;
using ESPlus.Application.P2PSession.Passive;
using Messages;
using ResourceCipher;
using App.Connection;
using MessageSending;
using P2PTransport;
using ReliableUdp;
using Transport;
using UdpSessions;
using UdpSessionTypes;
using UdpTransport;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace P2PChannels2
{
	internal class P2PChannelManager : IP2PChannelService, ChannelObserver, IDisposable, IFeedbackSender, P2PSession.Dispatch.P2PConnector
	{
		/// <summary>
		/// Initialize sets this flag and Shutdown leaves it set, so it records that any manager has
		/// started at some point. It does not say whether an engine is running.
		/// </summary>
		internal static bool IsStarted;

		private P2PChannelTransport transport;

		private AgileIPE serverEndPoint;

		/// <summary>
		/// Stays null until the server answers the probe and again after Shutdown. Most operations
		/// check for null first and then return early, return false or return null.
		/// </summary>
		private DefaultBufferPool udpEngine;

		private string currentUserID;

		/// <summary>
		/// Combined with the public port from the server's reply, this gives publicEndPoint, and
		/// DoConnectToPeer compares it with a peer's public IP to choose a route.
		/// </summary>
		public string localPublicIp;

		private AgileIPE publicEndPoint;

		/// <summary>
		/// The keys are engine session ids. Lookups by login name rebuild the key with
		/// MSideHelper.ConstructLoginID, so the two formats must match.
		/// </summary>
		private SafeDictionary<string, P2PChannelState> channelStates = new SafeDictionary<string, P2PChannelState>();

		private CbGeneric readyHandler;

		private ClientSettings settings;

		/// <summary>
		/// This is copied into each channel state when its session opens. Changing it later does
		/// not affect channels that are already open.
		/// </summary>
		private bool enabled;

		private P2PSessionMessageTypeRoom roomMessageType;

		private IAgileLogger logger;

		private int publicPort;

		private UdpChannel udpSocket;

		private CbGeneric<IPEndPoint, string> messageReceivedHandler;

		private CbGeneric<IPEndPoint, FeedbackVacancyBody> feedbackVacancyHandler;

		private CbGeneric<IPEndPoint> disconnectedHandler;

		private CbGeneric<IPEndPoint, string, ushort> channelAddressHandler;

		public event CbGeneric<P2PChannelState> P2PChannelOpened = delegate { };

		public event CbGeneric<P2PChannelState> P2PChannelClosed = delegate { };

		/// <summary>
		/// This is a lock-free add. It combines the handler into a snapshot and swaps it in only if
		/// the field still holds that snapshot; otherwise it retries with the newer value, so a
		/// concurrent add or remove is not lost.
		/// </summary>
		public void AddReadyHandler(CbGeneric handler)
		{
			CbGeneric cbGeneric = readyHandler;
			CbGeneric cbGeneric2;
			do
			{
				cbGeneric2 = cbGeneric;
				CbGeneric value = (CbGeneric)Delegate.Combine(cbGeneric2, handler);
				cbGeneric = Interlocked.CompareExchange(ref readyHandler, value, cbGeneric2);
			}
			while (cbGeneric != cbGeneric2);
		}

		/// <summary>
		/// This uses the same compare-and-swap retry as the add. Removing a handler that was never
		/// added leaves the delegate unchanged.
		/// </summary>
		public void RemoveReadyHandler(CbGeneric handler)
		{
			CbGeneric cbGeneric = readyHandler;
			CbGeneric cbGeneric2;
			do
			{
				cbGeneric2 = cbGeneric;
				CbGeneric value = (CbGeneric)Delegate.Remove(cbGeneric2, handler);
				cbGeneric = Interlocked.CompareExchange(ref readyHandler, value, cbGeneric2);
			}
			while (cbGeneric != cbGeneric2);
		}

		public void SetServerEndPoint(AgileIPE endPoint)
		{
			serverEndPoint = endPoint;
		}

		public void SetSettings(ClientSettings clientSettings)
		{
			settings = clientSettings;
		}

		public bool GetEnabled()
		{
			return enabled;
		}

		public void SetEnabled(bool value)
		{
			enabled = value;
		}

		public void SetRoomMessageType(P2PSessionMessageTypeRoom room)
		{
			roomMessageType = room;
		}

		public void SetLogger(IAgileLogger agileLogger)
		{
			logger = agileLogger ?? new EmptyAgileLogger();
		}

		/// <summary>
		/// This is the local port the OS bound, because the socket is created with port 0.
		/// GetLocalPort returns the public port the server reported, which is 0 until the reply
		/// arrives and after Shutdown.
		/// </summary>
		public int GetUdpSocketPort()
		{
			return udpSocket.GetLocalPort();
		}

		public int GetLocalPort()
		{
			return publicPort;
		}

		public ReliableUdpManagerBase GetUdpSession()
		{
			return udpEngine.GetServerStatus();
		}

		/// <summary>
		/// serverEndPoint must be set before this runs, because the probe is sent to it right away.
		/// Settings and logger are needed later, when the reply starts the engine.
		/// </summary>
		public void Initialize(string userID, string publicIp, P2PChannelTransport channelTransport)
		{
			currentUserID = userID;
			localPublicIp = publicIp;
			transport = channelTransport;
			StartUdpSocket();
			IsStarted = true;
		}

		private void StartUdpSocket()
		{
			// Port 0 lets the OS pick a free local port. The data handler is attached before
			// Initialize so the server's reply cannot be missed.
			udpSocket = new UdpChannel(0);
			udpSocket.AddDataReceived(OnUdpDataReceived);
			udpSocket.Initialize();
			// This is a fixed four-byte probe. It is sent three times, 10 ms apart, so that a
			// single lost datagram does not stall startup. The method blocks for about 30 ms.
			byte[] bytes = BitConverter.GetBytes(123456);
			for (int i = 0; i < 3; i++)
			{
				udpSocket.Send(bytes, serverEndPoint.IPEndPoint);
				Thread.Sleep(10);
			}
		}

		/// <summary>
		/// The engine wraps the existing udpSocket rather than binding its own, so peers reach the
		/// same port mapping the server saw. It passes this manager in as its connector and
		/// feedback sender.
		/// </summary>
		private void StartEngine()
		{
			udpEngine = new DefaultBufferPool();
			udpEngine.SetHeartbeatInterval(settings.GetHeartbeatInterval());
			udpEngine.SetSessionTimeout(settings.GetSessionTimeout());
			udpEngine.SetLogger(logger);
			udpEngine.SetResendInterval(settings.GetResendInterval());
			udpEngine.SetMaxResendCount(settings.GetMaxResendCount());
			udpEngine.SetLocalPort(0);
			udpEngine.SocketReceiveBuffSize = settings.SocketReceiveBuffSize;
			udpEngine.SocketSendBuffSize = settings.SocketSendBuffSize;
			udpEngine.Initialize(udpSocket, true, this, currentUserID);
			// The engine's session events are the only place channelStates gains entries. They
			// also drive the removal of entries when a peer's session ends without RemoveChannel
			// being called.
			udpEngine.GetServerStatus().UdpSessionClosed += OnUdpSessionClosed;
			udpEngine.GetServerStatus().UdpSessionOpened += OnUdpSessionOpened;
			udpEngine.GetServerStatus().AddDataReceived(OnSessionDataReceived);
		}

		/// <summary>
		/// A message from a peer goes to the client's handlers the way one from the server does.
		/// </summary>
		private void OnSessionDataReceived(IPEndPoint remoteEndPoint, byte[] data)
		{
			settings.HandOver(Message.Parse(data, 0));
		}

		private void OnUdpSessionOpened(UdpSessionBase session)
		{
			if (!session.IsOpen())
			{
				return;
			}
			string loginID = MSideHelper.ParseLoginID(session.GetSessionId(), out ClientType? clientType);
			// A session key without a device prefix (a plain login ID) yields no client type.
			P2PChannelState p2PChannelState = new P2PChannelState(loginID, clientType.GetValueOrDefault(), ProtocolType.UDP, new AgileIPE(session.GetRemoteEndPoint()), DateTime.Now, allowNotification: true, originator: false)
			{
				Enabled = enabled
			};
			// The presence check happens before the add. A session that reopens under a key
			// already present raises no second open event.
			bool existed = channelStates.Contains(session.GetSessionId());
			channelStates.Add(session.GetSessionId(), p2PChannelState);
			if (!existed)
			{
				this.P2PChannelOpened(p2PChannelState);
			}
		}

		private void OnUdpSessionClosed(UdpSessionBase session, SessionClosedCause cause)
		{
			if (!session.IsOpen())
			{
				return;
			}
			P2PChannelState p2PChannelState = channelStates.Get(session.GetSessionId());
			if (p2PChannelState == null)
			{
				return;
			}
			channelStates.Remove(session.GetSessionId());
			this.P2PChannelClosed?.Invoke(p2PChannelState);
		}

		/// <summary>
		/// Only runs before the engine exists. The single lock keeps two datagrams arriving
		/// together from both starting an engine.
		/// </summary>
		private void OnUdpDataReceived(IPEndPoint remoteEndPoint, byte[] data)
		{
			lock (udpSocket)
			{
				try
				{
					if (udpEngine == null)
					{
						// Only an exactly four-byte datagram from the server's endpoint counts as
						// the reply. Any other traffic received before it is ignored.
						if (remoteEndPoint.Equals(serverEndPoint.IPEndPoint) && data.Length == 4)
						{
							// The value is read in the machine's byte order. For example, if the
							// server sends the four bytes of 50000, publicPort becomes 50000 and
							// publicEndPoint becomes localPublicIp:50000.
							publicPort = BitConverter.ToInt32(data, 0);
							publicEndPoint = new AgileIPE(localPublicIp, publicPort);
							// The handler is detached before StartEngine, so later datagrams on
							// this socket no longer reach this method.
							udpSocket.RemoveDataReceived(OnUdpDataReceived);
							StartEngine();
							if (readyHandler != null)
							{
								// Ready handlers run on the receive thread while the socket lock
								// is held.
								readyHandler();
							}
						}
					}
				}
				catch (Exception ex)
				{
					logger.Log(ex, StringTable.nyHasm2uXY(8104), ErrorLevel.High);
				}
			}
		}

		/// <summary>
		/// Sessions are closed before the dictionary is cleared, so close events raised during
		/// CloseAllSessions can still find their states. publicPort is reset so GetLocalPort
		/// reports 0 until the next reply.
		/// </summary>
		public void Shutdown()
		{
			if (udpEngine == null)
			{
				return;
			}
			udpEngine.GetServerStatus().CloseAllSessions();
			channelStates.Clear();
			publicPort = 0;
			udpEngine.Dispose();
			udpEngine = null;
		}

		/// <summary>
		/// Creates a new socket and probes again. The engine is rebuilt only when the server
		/// answers this new socket.
		/// </summary>
		public void Start()
		{
			StartUdpSocket();
		}

		public Dictionary<string, P2PChannelState> GetP2PChannelState()
		{
			return channelStates.ToDictionary();
		}

		public P2PChannelState GetP2PChannelState(string loginNameWithDomain, ClientType clientType)
		{
			string key = MSideHelper.ConstructLoginID(loginNameWithDomain, clientType);
			return channelStates.Get(key);
		}

		public void ConnectToPeer(UserAddressInfo addressInfo)
		{
			DoConnectToPeer(addressInfo);
		}

		/// <summary>
		/// Runs the blocking hole punch on a thread-pool task. A direct ConnectToPeer can take
		/// about 600 ms when both addresses are tried.
		/// </summary>
		public void P2PConnectAsyn(UserAddressInfo addressInfo)
		{
			Task.Run(delegate
			{
				ConnectToPeer(addressInfo);
			});
		}

		private void DoConnectToPeer(UserAddressInfo addressInfo)
		{
			if (udpEngine == null)
			{
				return;
			}
			if (addressInfo.P2PAddress == null)
			{
				return;
			}
			// A peer behind the same public IP is contacted only on its private address, which
			// suggests both sides share a local network.
			if (localPublicIp == addressInfo.P2PAddress.PublicIP)
			{
				PunchHole(addressInfo.UserID, new IPEndPoint(IPAddress.Parse(addressInfo.P2PAddress.PrivateIP), addressInfo.P2PAddress.PrivateUdpPort));
				return;
			}
			// Otherwise the public address is tried first, and only when a public port is known.
			// The private address is tried afterwards in every case, because either may be the one
			// that answers.
			if (addressInfo.P2PAddress.PublicUdpPort > 0)
			{
				PunchHole(addressInfo.UserID, new IPEndPoint(IPAddress.Parse(addressInfo.P2PAddress.PublicIP), addressInfo.P2PAddress.PublicUdpPort));
			}
			PunchHole(addressInfo.UserID, new IPEndPoint(IPAddress.Parse(addressInfo.P2PAddress.PrivateIP), addressInfo.P2PAddress.PrivateUdpPort));
		}

		/// <summary>
		/// Flushes three times, 100 ms apart, so each call blocks for about 300 ms. Repeating the
		/// flush gives the remote side's mapping a chance to open.
		/// </summary>
		private void PunchHole(string destUserID, IPEndPoint desIPE)
		{
			if (udpEngine == null)
			{
				return;
			}
			int num = 0;
			while (num < 3)
			{
				udpEngine.GetServerStatus().FlushPackets(desIPE);
				Thread.Sleep(100);
				num++;
			}
		}

		public void RemoveChannel(string loginNameWithDomain, ClientType clientType)
		{
			if (udpEngine == null)
			{
				return;
			}
			string key = MSideHelper.ConstructLoginID(loginNameWithDomain, clientType);
			P2PChannelState p2PChannelState = channelStates.Get(key);
			if (p2PChannelState == null)
			{
				return;
			}
			// The state is removed before the engine session is closed, so the engine's own close
			// event finds no channel; the close event is raised once, after the engine closed it.
			channelStates.Remove(key);
			udpEngine.GetServerStatus().CloseSessionActively(p2PChannelState.DestIPE.IPEndPoint);
			this.P2PChannelClosed?.Invoke(p2PChannelState);
		}

		public bool IsP2PChannelExist(string loginNameWithDomain, ClientType clientType)
		{
			string key = MSideHelper.ConstructLoginID(loginNameWithDomain, clientType);
			return channelStates.Contains(key);
		}

		public bool IsP2PChannelExist(string loginIDWithDomain)
		{
			return channelStates.Contains(loginIDWithDomain);
		}

		/// <summary>
		/// Returns null when liveness is unknown, which happens when there is no engine or no
		/// channel for that peer. Otherwise it returns the engine's view of the session.
		/// </summary>
		public bool? IsChannelAlive(string loginNameWithDomain, ClientType clientType)
		{
			if (udpEngine == null)
			{
				return null;
			}
			P2PChannelState p2PChannelState = GetP2PChannelState(loginNameWithDomain, clientType);
			if (p2PChannelState == null)
			{
				return null;
			}
			return udpEngine.GetServerStatus().IsSessionLive(p2PChannelState.DestIPE.IPEndPoint);
		}

		/// <summary>
		/// Returns false when there is no engine, no channel, the channel is disabled, or the
		/// engine throws. The channel key must be the session id, not a login name.
		/// </summary>
		public bool SendMessage(string channelKey, Message message, bool guarntee, ActionTypeOnChannelIsBusy actionTypeOnChannelIsBusy)
		{
			bool result = false;
			if (udpEngine == null)
			{
				result = false;
			}
			else
			{
				P2PChannelState p2PChannelState = channelStates.Get(channelKey);
				if (p2PChannelState != null && p2PChannelState.Enabled)
				{
					try
					{
						// Post is used for guaranteed delivery. TrySendWithPriority is used for a
						// best-effort send. Both receive the caller's policy for a busy channel.
						if (guarntee)
						{
							udpEngine.Post(p2PChannelState.DestIPE.IPEndPoint, message, actionTypeOnChannelIsBusy);
						}
						else
						{
							udpEngine.TrySendWithPriority(p2PChannelState.DestIPE.IPEndPoint, message, actionTypeOnChannelIsBusy);
						}
						// Counted once the engine accepts the message, not when the peer receives
						// it.
						p2PChannelState.MessageSent();
						result = true;
					}
					catch (Exception ex)
					{
						logger.Log(ex, StringTable.nyHasm2uXY(8296), ErrorLevel.High);
						result = false;
					}
				}
			}
			return result;
		}

		/// <summary>
		/// This handler list and the three that follow use the same compare-and-swap add and remove
		/// as the ready handlers.
		/// </summary>
		public void AddMessageReceivedHandler(CbGeneric<IPEndPoint, string> handler)
		{
			CbGeneric<IPEndPoint, string> cbGeneric = messageReceivedHandler;
			CbGeneric<IPEndPoint, string> cbGeneric2;
			do
			{
				cbGeneric2 = cbGeneric;
				CbGeneric<IPEndPoint, string> value = (CbGeneric<IPEndPoint, string>)Delegate.Combine(cbGeneric2, handler);
				cbGeneric = Interlocked.CompareExchange(ref messageReceivedHandler, value, cbGeneric2);
			}
			while (cbGeneric != cbGeneric2);
		}

		public void RemoveMessageReceivedHandler(CbGeneric<IPEndPoint, string> handler)
		{
			CbGeneric<IPEndPoint, string> cbGeneric = messageReceivedHandler;
			CbGeneric<IPEndPoint, string> cbGeneric2;
			do
			{
				cbGeneric2 = cbGeneric;
				CbGeneric<IPEndPoint, string> value = (CbGeneric<IPEndPoint, string>)Delegate.Remove(cbGeneric2, handler);
				cbGeneric = Interlocked.CompareExchange(ref messageReceivedHandler, value, cbGeneric2);
			}
			while (cbGeneric != cbGeneric2);
		}

		public void AddFeedbackVacancyHandler(CbGeneric<IPEndPoint, FeedbackVacancyBody> handler)
		{
			CbGeneric<IPEndPoint, FeedbackVacancyBody> cbGeneric = feedbackVacancyHandler;
			CbGeneric<IPEndPoint, FeedbackVacancyBody> cbGeneric2;
			do
			{
				cbGeneric2 = cbGeneric;
				CbGeneric<IPEndPoint, FeedbackVacancyBody> value = (CbGeneric<IPEndPoint, FeedbackVacancyBody>)Delegate.Combine(cbGeneric2, handler);
				cbGeneric = Interlocked.CompareExchange(ref feedbackVacancyHandler, value, cbGeneric2);
			}
			while (cbGeneric != cbGeneric2);
		}

		public void RemoveFeedbackVacancyHandler(CbGeneric<IPEndPoint, FeedbackVacancyBody> handler)
		{
			CbGeneric<IPEndPoint, FeedbackVacancyBody> cbGeneric = feedbackVacancyHandler;
			CbGeneric<IPEndPoint, FeedbackVacancyBody> cbGeneric2;
			do
			{
				cbGeneric2 = cbGeneric;
				CbGeneric<IPEndPoint, FeedbackVacancyBody> value = (CbGeneric<IPEndPoint, FeedbackVacancyBody>)Delegate.Remove(cbGeneric2, handler);
				cbGeneric = Interlocked.CompareExchange(ref feedbackVacancyHandler, value, cbGeneric2);
			}
			while (cbGeneric != cbGeneric2);
		}

		public void AddDisconnectedHandler(CbGeneric<IPEndPoint> handler)
		{
			CbGeneric<IPEndPoint> cbGeneric = disconnectedHandler;
			CbGeneric<IPEndPoint> cbGeneric2;
			do
			{
				cbGeneric2 = cbGeneric;
				CbGeneric<IPEndPoint> value = (CbGeneric<IPEndPoint>)Delegate.Combine(cbGeneric2, handler);
				cbGeneric = Interlocked.CompareExchange(ref disconnectedHandler, value, cbGeneric2);
			}
			while (cbGeneric != cbGeneric2);
		}

		public void RemoveDisconnectedHandler(CbGeneric<IPEndPoint> handler)
		{
			CbGeneric<IPEndPoint> cbGeneric = disconnectedHandler;
			CbGeneric<IPEndPoint> cbGeneric2;
			do
			{
				cbGeneric2 = cbGeneric;
				CbGeneric<IPEndPoint> value = (CbGeneric<IPEndPoint>)Delegate.Remove(cbGeneric2, handler);
				cbGeneric = Interlocked.CompareExchange(ref disconnectedHandler, value, cbGeneric2);
			}
			while (cbGeneric != cbGeneric2);
		}

		public void AddChannelAddressHandler(CbGeneric<IPEndPoint, string, ushort> handler)
		{
			CbGeneric<IPEndPoint, string, ushort> cbGeneric = channelAddressHandler;
			CbGeneric<IPEndPoint, string, ushort> cbGeneric2;
			do
			{
				cbGeneric2 = cbGeneric;
				CbGeneric<IPEndPoint, string, ushort> value = (CbGeneric<IPEndPoint, string, ushort>)Delegate.Combine(cbGeneric2, handler);
				cbGeneric = Interlocked.CompareExchange(ref channelAddressHandler, value, cbGeneric2);
			}
			while (cbGeneric != cbGeneric2);
		}

		public void RemoveChannelAddressHandler(CbGeneric<IPEndPoint, string, ushort> handler)
		{
			CbGeneric<IPEndPoint, string, ushort> cbGeneric = channelAddressHandler;
			CbGeneric<IPEndPoint, string, ushort> cbGeneric2;
			do
			{
				cbGeneric2 = cbGeneric;
				CbGeneric<IPEndPoint, string, ushort> value = (CbGeneric<IPEndPoint, string, ushort>)Delegate.Remove(cbGeneric2, handler);
				cbGeneric = Interlocked.CompareExchange(ref channelAddressHandler, value, cbGeneric2);
			}
			while (cbGeneric != cbGeneric2);
		}

		/// <summary>
		/// Does nothing until the server's reply has set publicEndPoint.
		/// </summary>
		public void SendToPublicEndPoint(string content)
		{
			if (publicEndPoint == null)
			{
				return;
			}
			transport.SendExit(publicEndPoint, content);
		}

		public void ForwardSend(string userID, AgileIPE endPoint, string content)
		{
			transport.SendSynAck(userID, endPoint, content);
		}

		public void ForwardAddress(string address, ushort port)
		{
			transport.SendPmtuTestAck(address, port);
		}

		/// <summary>
		/// Finds the peer's user id by a linear scan comparing endpoints. If no channel matches,
		/// destUserID stays null and is still passed to the transport.
		/// </summary>
		public void ForwardFeedbackToChannel(IPEndPoint desIPE, FeedbackVacancyBody body)
		{
			string destUserID = null;
			foreach (P2PChannelState item in channelStates.GetAll())
			{
				if (item.DestIPE.Equals(new AgileIPE(desIPE)))
				{
					destUserID = item.DestUserID;
					break;
				}
			}
			transport.SendFeedbackVacancy(destUserID, body);
		}

		public void NotifyFeedbackVacancy(string channelKey, FeedbackVacancyBody body)
		{
			// A channel key with no state is dropped silently and no handler runs.
			P2PChannelState p2PChannelState = channelStates.Get(channelKey);
			if (p2PChannelState == null)
			{
				return;
			}
			// Copying the field to a local means a concurrent removal cannot leave a null delegate
			// between the check and the call. The raise methods below do the same.
			CbGeneric<IPEndPoint, FeedbackVacancyBody> cbGeneric = feedbackVacancyHandler;
			if (cbGeneric != null)
			{
				cbGeneric(p2PChannelState.DestIPE.IPEndPoint, body);
			}
		}

		public void RaiseMessageReceived(IPEndPoint remoteEndPoint, string content)
		{
			CbGeneric<IPEndPoint, string> handler = messageReceivedHandler;
			if (handler != null)
			{
				handler(remoteEndPoint, content);
			}
		}

		public void RaiseChannelAddressReceived(string channelKey, ushort port)
		{
			// The handler receives the channel's stored peer endpoint rather than an endpoint
			// supplied by the caller.
			P2PChannelState p2PChannelState = channelStates.Get(channelKey);
			if (p2PChannelState == null)
			{
				return;
			}
			CbGeneric<IPEndPoint, string, ushort> handler = channelAddressHandler;
			if (handler != null)
			{
				handler(p2PChannelState.DestIPE.IPEndPoint, channelKey, port);
			}
		}

		/// <summary>
		/// channelKey is not used here. Handlers get only the endpoint that was passed in.
		/// </summary>
		public void RaiseDisconnected(string channelKey, IPEndPoint remoteEndPoint)
		{
			CbGeneric<IPEndPoint> handler = disconnectedHandler;
			if (handler != null)
			{
				handler(remoteEndPoint);
			}
		}

		/// <summary>
		/// Unlike Shutdown, this only disposes the engine. It does not close sessions first or
		/// clear channelStates.
		/// </summary>
		public void Dispose()
		{
			if (udpEngine != null)
			{
				udpEngine.Dispose();
			}
		}
	}
}
