using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using App.Networking;
using Context;
using EmbeddedTextCodec;
using ESBasic.Loggers;
using SelneVex;
using SelneVex.Core;
using SelneVex.Server;

namespace App.Networking2
{
	internal class ClientSession : TcpServerBase
	{
		private Connection connection;

		public override ConnectionMode GetSessionStore()
		{
			return ConnectionMode.NetCore;
		}

		public override void SetSocketOptions(ConnectionInfo info)
		{
			Connection candidate = info as Connection;
			if (candidate == null)
			{
				throw new ArgumentException(EmbeddedTextLoader.ReadEmbeddedString(20444));
			}
			connection = candidate;
		}

		public override ConnectionInfo GetSocketOptions()
		{
			return connection;
		}

		internal override ChannelHost CreateSession(NetworkStream stream, IPEndPoint remoteEndPoint)
		{
			return new ReceiveContext(stream, remoteEndPoint, connection.GetHeaderLength(), messageHandler, UncompletedSendingCount4Busy);
		}

		public override void Initialize()
		{
			string text = null;
			if (isRunning)
			{
				text = ClientContext.GetInstance().GetStartupError();
			}
			if (text != null)
			{
				throw new Exception(string.Format(EmbeddedTextLoader.ReadEmbeddedString(20542), text));
			}
			base.Initialize();
		}

		internal override void ProcessSession(ChannelHost session)
		{
			try
			{
				ReceiveContext context = (ReceiveContext)session;
				session.GetStream().BeginRead(context.GetBuffer(), 0, connection.GetHeaderLength(), new AsyncCallback(OnAcceptCompleted), session);
			}
			catch (Exception ex)
			{
				if (ex is IOException || ex is ObjectDisposedException)
				{
					DisconnectSession(session, DisconnectedType.NetworkInterrupted);
					return;
				}
				logger.Log(ex, EmbeddedTextLoader.ReadEmbeddedString(20684), ErrorLevel.High);
			}
		}

		private Message ReceiveMessage(IAsyncResult result)
		{
			ReceiveContext context = (ReceiveContext)result.AsyncState;
			int readCount = context.GetStream().EndRead(result);
			if (readCount <= 0)
			{
				DisconnectSession(context, DisconnectedType.NetworkInterrupted);
				return null;
			}

			int headerLength = connection.GetHeaderLength();
			NetworkHelper.ReceiveData(context.GetStream(), context.GetBuffer(), readCount, headerLength - readCount);
			ReceiveHandshake(context, context.GetBuffer());
			MessageHeader header = connection.ParseHeader(context.GetBuffer(), 0);

			bool invalid = header == null
				|| header.GetStamp() != connection.GetStamp()
				|| headerLength + header.GetBodyLength() > GetMaxMessageLength();
			if (invalid)
			{
				MessageInvalidType invalidType = MessageInvalidType.InvalidHeader;
				if (header != null)
				{
					invalidType = header.GetStamp() == connection.GetStamp() ? MessageInvalidType.MessageSizeOverflow : MessageInvalidType.InvalidStamp;
				}
				DisconnectSession(context, DisconnectedType.InvalidMessage);
				logger.Log(EmbeddedTextLoader.ReadEmbeddedString(17074), string.Format(EmbeddedTextLoader.ReadEmbeddedString(17102), context.GetRemoteEndPoint(), invalidType), EmbeddedTextLoader.ReadEmbeddedString(20818), ErrorLevel.Standard);
				OnInvalidMessageReceived(context.GetRemoteEndPoint(), invalidType);
				return null;
			}

			byte[] body = null;
			if (header.GetBodyLength() > 0)
			{
				if (header.GetBodyLength() > GetMaxMessageLength())
				{
					string text = string.Format(EmbeddedTextLoader.ReadEmbeddedString(20948), header.GetBodyLength(), context.GetRemoteEndPoint());
					logger.Log(EmbeddedTextLoader.ReadEmbeddedString(21096), text, EmbeddedTextLoader.ReadEmbeddedString(21138), ErrorLevel.Standard);
					DisconnectSession(context, DisconnectedType.InvalidMessage);
					return null;
				}
				body = NetworkHelper.ReceiveData(context.GetStream(), header.GetBodyLength());
			}

			return new Message(header, body, 0, context.GetRemoteEndPoint());
		}

		protected override void OnAcceptCompleted(IAsyncResult result)
		{
			ReceiveContext context = (ReceiveContext)result.AsyncState;
			if (context.IsClosed())
			{
				return;
			}

			try
			{
				Message message = ReceiveMessage(result);
				if (message == null)
				{
					return;
				}

				if (IsAutoReconnect())
				{
					context.GetMessageQueue().AddPending();
					if (!isDisposed && !context.IsClosed())
					{
						context.GetStream().BeginRead(context.GetBuffer(), 0, connection.GetHeaderLength(), new AsyncCallback(OnAcceptCompleted), context);
					}
					context.GetMessageQueue().Enqueue(message);
					return;
				}

				OnMessageReceived(context, message);
				if (!isDisposed && !context.IsClosed() && ShouldThrottle(context))
				{
					context.GetStream().BeginRead(context.GetBuffer(), 0, connection.GetHeaderLength(), new AsyncCallback(OnAcceptCompleted), context);
				}
			}
			catch (Exception ex)
			{
				if (ex is IOException || ex is ObjectDisposedException)
				{
					DisconnectSession(context, DisconnectedType.NetworkInterrupted);
					return;
				}
				logger.Log(ex, EmbeddedTextLoader.ReadEmbeddedString(21254), ErrorLevel.High);
				DisconnectSession(context, DisconnectedType.InvalidMessage);
			}
		}
	}
}
