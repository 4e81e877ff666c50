/*
 * Runs a relay server whose channels are tied to user IDs, and reports each user's channel opening
 * or closing through two events. ConfigureSession stores the listen settings and calls
 * BuildServer, which creates the relay server and a UserManager and hooks the manager's connect
 * and disconnect callbacks to those events. As the server's message filter, HandleIncomingMessage
 * binds a new channel to a user. The send, reachability and disconnect methods find the user's
 * endpoint through the UserManager, so ConfigureSession or StartServer must run before any of
 * them.
 */
using System.Net;
using System.Security.Authentication;
using ESBasic;
using SelneVex;
using SelneVex.Server;
using SelneVex.Server.UserManagement;
using ESPlus.Application.P2PSession;

namespace P2PServer
{
	internal class RelayServerBridge : MessageFilter
	{
		private ListenSettings settings;
		private RelayServer relayServer;
		private UserManager userManager;

		private bool isLocalServer;
		private P2PSessionMessageTypeRoom messageTypeRoom;

		//P2PChannelOpened
		public event CbGeneric<string, IPEndPoint, bool> P2PChannelOpened = delegate { };

		//P2PChannelClosed
		public event CbGeneric<string> P2PChannelClosed = delegate { };

		public void ConfigureSession(string serverIP, int port, ListenSettings listenSettings,
			P2PSessionMessageTypeRoom typeRoom)
		{
			settings = listenSettings;
			// True only when the IP from the listen settings equals the given serverIP;
			// OnSomeOneConnected passes its negation as the event's third argument.
			isLocalServer = settings.GetServerIP() == serverIP;
			this.messageTypeRoom = typeRoom;
			this.BuildServer();
		}


		#region 构建服务器

		private void BuildServer()
		{
			relayServer = ConnectionFactory.CreateRelayServer(settings.GetProtocolHelper(), false, null, SslProtocols.None, false);
			relayServer.SetPort(settings.Port);
			relayServer.SetIPAddress(null);
			relayServer.SetServerSide(true);
			relayServer.SetMessageFilter(this);
			relayServer.SetMaxMessageSize(settings.GetMaxMessageSize());
			relayServer.SetReceiveTimeout(settings.GetReceiveTimeout());
			relayServer.SetSendTimeout(settings.GetSendTimeout());
			relayServer.SetBufferPoolSize(settings.GetBufferPoolSize());
			relayServer.SetHeartbeatInterval(settings.GetHeartbeatInterval());
			relayServer.SocketSendBuffSize = settings.SocketSendBuffSize;
			relayServer.SetMaxChannelCount(settings.GetMaxChannelCount());

			userManager = new UserManager();
			userManager.RelogonMode = RelogonMode.ReplaceOld;
			userManager.SetHeartbeatTimeout(0);
			userManager.SetServer(relayServer);
			userManager.SomeOneConnected += new CbGeneric<UserData>(OnSomeOneConnected);
			userManager.SomeOneDisconnected += new CbGeneric<UserData, DisconnectedType>(OnSomeOneDisconnected);
			userManager.Initialize();
			relayServer.Initialize();
		}

		private void OnSomeOneDisconnected(UserData userData, DisconnectedType disconnectedType)
		{
			P2PChannelClosed.Invoke(userData.UserID);
		}


		private void OnSomeOneConnected(UserData userData)
		{
			// For a local server the third argument is false; otherwise it is true.
			P2PChannelOpened.Invoke(userData.UserID, userData.Address, !isLocalServer);
		}

		#endregion


		#region 关闭服务器

		public void StopServer()
		{
			relayServer.Dispose();
		}

		/// <summary>
		/// Calls Stop before Dispose, whereas StopServer only calls Dispose.
		/// </summary>
		public void Shutdown()
		{
			relayServer.Stop();
			relayServer.Dispose();
		}

		public void StartServer()
		{
			// Builds a new relay server and UserManager and replaces the references held in the
			// fields.
			this.BuildServer();
		}

		#endregion


		public void DisconnectUnreachableUser(string uid)
		{
			IPEndPoint addr = userManager.GetUserAddress(uid);
			if (addr == null)
			{
				return;
			}

			relayServer.CloseChannel(addr, DisconnectedType.NetworkInterrupted);
		}

		/// <summary>
		/// Returns null when the user has no known address, so callers can tell an unknown user
		/// from an unreachable channel.
		/// </summary>
		public bool? GetUserReachability(string uid)
		{
			IPEndPoint addr = userManager.GetUserAddress(uid);
			if (addr == null)
			{
				return null;
			}

			return relayServer.IsChannelReachable(addr);
		}


		public bool IsUserOnline(string userid)
		{
			return userManager.IsUserOnLine(userid);
		}

		public void SendToUser(string userID,
			Message message, bool post, ActionTypeOnChannelIsBusy actionTypeOnChannelIsBusy)
		{
			IPEndPoint addr = userManager.GetUserAddress(userID);
			if (addr == null)
			{
				return;
			}
			// When post is true, the message goes through the IRelayChannel PostMessage call;
			// otherwise SendMessage is used.
			if (post)
			{
				((IRelayChannel)relayServer).PostMessage(addr, message, actionTypeOnChannelIsBusy);
			}
			else
			{
				relayServer.SendMessage(addr, message, actionTypeOnChannelIsBusy);
			}
		}

		public bool HandleIncomingMessage(IPEndPoint address, ChannelState channelState,
			Message message)
		{
			// On an unbound channel, only a TcpP2PChannelTest message is accepted and binds the
			// channel to its header's UserID; any other message returns false. Messages on
			// channels that are not unbound always return true.
			if (channelState == ChannelState.Unbound)
			{
				if (message.Header.MessageType != messageTypeRoom.TcpP2PChannelTest)
				{
					return false;
				}

				relayServer.BindUser(address, message.Header.UserID);
			}

			return true;
		}
	}
}
