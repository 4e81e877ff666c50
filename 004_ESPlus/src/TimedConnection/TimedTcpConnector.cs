/*
 * Connects a TcpClient on a background thread and waits up to timeout milliseconds, so a hanging
 * connect turns into a TimeoutException instead of blocking the caller.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using ResourceCipher;

namespace TimedConnection
{
	internal partial class TimedTcpConnector
	{
		private string host;

		private int port;

		private int timeout;

		private TcpClient tcpClient;

		private bool connected;

		private Exception exception;

		public TimedTcpConnector(TcpClient tcpClient, string host, int port, int timeout)
		{
			this.tcpClient = tcpClient;
			this.host = host;
			this.port = port;
			this.timeout = timeout;
		}

		public TcpClient ConnectWithTimeout()
		{
			connected = false;
			exception = null;
			Thread thread = new Thread(DoConnect);
			thread.IsBackground = true;
			thread.Start();
			thread.Join(timeout);
			// A success returns the client, a captured connect exception is thrown on the caller's
			// thread, and otherwise the wait ran out; the worker is interrupted in every case.
			if (connected)
			{
				thread.Interrupt();
				TcpClient result = tcpClient;
				return result;
			}
			if (exception != null)
			{
				thread.Interrupt();
				throw exception;
			}
			thread.Interrupt();
			string message = string.Format(StringTable.GetString(16198), host, port);
			throw new TimeoutException(message);
		}

		private void DoConnect()
		{
			try
			{
				tcpClient.Connect(host, port);
				connected = true;
			}
			catch (Exception ex)
			{
				exception = ex;
			}
		}
	}
}
