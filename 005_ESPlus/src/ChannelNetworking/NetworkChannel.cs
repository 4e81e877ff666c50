/*
 * Sends messages over UDP to one stored remote address. CreateConfig resolves that address through
 * DNS when it is not an IP literal, then builds the UDP channel from the remote address family,
 * ListenPort and the local address. SendPacket checks ChannelIsBusy and then either posts or sends
 * the message to the same endpoint. The address must be set through SetAgileAddress before
 * CreateConfig, SendPacket or ChannelIsBusy runs, because each of them reads its fields.
 */
using System;
using System.Collections.Generic;
using System.Net;
using SelneVex;
using ChannelSessions;
using ejcHXDyXB4ODKf3iDeR;
using MessageEndpoint;
using Networking.Sessions;
using PacketMessages;
using ReliableUdpBinding;
using UdpTransport;


namespace ChannelNetworking
{
	internal class NetworkChannel : NetworkSessionBase, IMessageEndpoint, ConnectionTarget, IServer, IDisposable, ISessionBinding
    {
        private AgileIPE agileAddress;

        public AgileIPE GetAgileAddress()
        {
            return this.agileAddress;
        }

        public void SetAgileAddress(AgileIPE address)
        {
            this.agileAddress = address;
        }

        public bool ChannelIsBusy
        {
            get
            {
                // With no socket transport this reports not busy; otherwise the transport's check
                // for the remote endpoint decides.
                bool busy = (this.GetSocketTransport() == null) ? false : this.GetSocketTransport().BhicwjduLT(this.agileAddress.IPEndPoint);
                return busy;
            }
        }

		protected override UdpChannel CreateConfig()
		{
			UdpChannel channel;
			// For a host name, agileAddress is replaced with the first DNS result and keeps its
			// port; if DNS returns no addresses, the name stays and IPAddress.Parse below throws
			// FormatException.
			if (!NetworkHelper.IsIPAddress(this.agileAddress.IPAddress))
			{
				IPHostEntry iPHostEntry = Dns.GetHostEntry(this.agileAddress.IPAddress);
				if (iPHostEntry.AddressList.Length > 0)
				{
					this.agileAddress = new AgileIPE(iPHostEntry.AddressList[0].ToString(), this.agileAddress.Port);
				}
			}
			IPAddress remoteAddress = IPAddress.Parse(this.agileAddress.IPAddress);
			// No listen port and no local address gives a channel chosen only by address family; a
			// local address without a port binds port 0, so the OS picks one; for example
			// ListenPort 5000 with an IPv4 remote and no local address binds the first IPv4 local
			// address at 5000.
			if (this.ListenPort <= 0 && this.GetLocalAddress() == null)
			{
				channel = new UdpChannel(remoteAddress.AddressFamily);
			}
			else if (this.ListenPort <= 0)
			{
				channel = new UdpChannel(this.GetLocalAddress(), 0);
			}
			else
			{
				if (this.GetLocalAddress() == null)
				{
					List<string> ipList = NetworkHelper.GetIPList(remoteAddress.AddressFamily);
					this.SetLocalAddress(ipList[0]);
				}
				channel = new UdpChannel(this.GetLocalAddress(), this.ListenPort);
			}
			return channel;
		}

		public bool SendPacket(Message data, bool recycleConn, ActionTypeOnChannelIsBusy action)
		{
            bool b;
            // Busy drops the message only under Discard, and that is the only false result; any
            // other action sends anyway.
            if (this.ChannelIsBusy && action == ActionTypeOnChannelIsBusy.Discard)
            {
                b = false;
                return b;
            }

            // recycleConn only chooses PostMessage over SendMessage.
            if (recycleConn)
            {
                this.PostMessage(data, this.agileAddress.IPEndPoint);
            }
            else
            {
                this.SendMessage(data, this.agileAddress.IPEndPoint);
            }
            b = true;
            return b;
		}

        public int GetPendingPacketCount()
        {
            return 0;
        }
    }
}
