/*
 * Runs the TCP side of a message server. SetSocketOptions stores a connection info that must also
 * be an ITextEncoder, and CreateSession then wraps each accepted NetworkStream in a StreamContext
 * and a ReadOperation. ProcessSession starts an asynchronous read, and OnAcceptCompleted takes the
 * completed bytes, dispatches each string the operation yields as an Envelope, then starts the
 * next read. SetSocketOptions must succeed before sessions are created or read, because
 * textEncoder is used without a null check.
 */
using SelneVex.Core;
using SelneVex.Server;
using System.Net.Sockets;
using System;
using GQ2Ylsl7DDhM5nHtIij;
using HrFvTKl9NNLNO9YndTx;
using HYEDjelZ6EpImUZ8lnn;
using lYjoMFyKRtuwUlETYAD;
using KLbtCfyDg5HH7MEgqwX;
using KSOHluyeGVunWdqjPt0;
using F4HvKiy2QeM2Zf6dY2b;
using f49TTSyjJ2k9VQOD0To;
using tMYyWsym29qo7MlFSyv;
using App.Networking;
using Context;
using EmbeddedTextCodec;
using Runtime2;
using ESBasic.Loggers;
using System.Net;
using System.IO;
using System.Runtime.CompilerServices;

namespace Networking.Sessions2
{
	/// <summary>
	/// 基于TCP的通信服务。
	/// </summary>
	internal class MessageSession : TcpServerBase
	{
		
		#region TCP 特有的内容：
		
		/// <summary>
		/// Assigned only in SetSocketOptions and shared by every session this server creates.
		/// </summary>
		private ITextEncoder textEncoder;

		/// <summary>
		/// 传输层的通信协议类型。
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override ConnectionMode GetSessionStore()
		{
			return ConnectionMode.TCP;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void SetSocketOptions(ConnectionInfo info)
		{
			// An argument that is not an ITextEncoder throws ArgumentException and leaves any
			// earlier encoder in place.
			ITextEncoder encoder = info as ITextEncoder;
			if (encoder == null)
			{
				throw new ArgumentException(EmbeddedTextLoader.ReadEmbeddedString(21374));
			}
			textEncoder = encoder;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override ConnectionInfo GetSocketOptions()
		{
			// Returns null until SetSocketOptions has succeeded.
			return textEncoder;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal override ChannelHost CreateSession(NetworkStream stream, IPEndPoint iep)
		{
			// The same encoder object is cast to IHostCallbacks, so it must implement that
			// interface too or an InvalidCastException is thrown.
			StreamContext io = new StreamContext(stream, GetMaxMessageLength(), textEncoder.ECZKDSUBii(), (IHostCallbacks)textEncoder);
			return new ReadOperation(io, iep, messageHandler, UncompletedSendingCount4Busy);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void Initialize()
		{
			string compId = null;
			// The lookup runs only while isRunning is true, so a stopped server always reaches
			// base.Initialize.
			if (isRunning)
			{
				compId = ClientContext.eSq7N1VbQv().ajh7c8BTsQ();
			}
			if (compId != null)
			{
				throw new System.Exception(string.Format(EmbeddedTextLoader.ReadEmbeddedString(20542), compId));
			}
			base.Initialize();
		}


		/// <summary>
		/// 开始接收数据。
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal override void ProcessSession(ChannelHost session)
		{
			try
			{
				ReadOperation rku = (ReadOperation)session;
				// Only this first read is started here; each completion in OnAcceptCompleted
				// starts the next one, keeping one read pending per session.
				rku.GetStream().BeginRead(rku.bghT2cA67U(), rku.GjVTrSAHlb(), rku.LoiTssdRRe(), new AsyncCallback(OnAcceptCompleted), rku);
			}
			catch (Exception ex)
			{
				// Other exceptions are logged only, and the session is left without a pending
				// read.
				if (ex is System.IO.IOException || ex is System.ObjectDisposedException)
				{
					DisconnectSession(session, DisconnectedType.NetworkInterrupted);
				}
				else
				{
					logger.Log(ex, EmbeddedTextLoader.ReadEmbeddedString(21468), ErrorLevel.High);
				}
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		protected override void OnAcceptCompleted(IAsyncResult ar)
		{
			ReadOperation rku = (ReadOperation)ar.AsyncState;
			// When this returns true, the callback ends without calling EndRead.
			if (rku.oPfjyklkDG())
			{
				return;
			}
			try
			{
				int readBytesLen = rku.GetStream().EndRead(ar);

				// NetworkStream.EndRead returns 0 when the remote side has closed the connection.
				if (readBytesLen <= 0)
				{
					DisconnectSession(rku, DisconnectedType.NetworkInterrupted);
					return;
				}

				rku.ksQTCLByvs(readBytesLen);

				string compId = rku.lKSTDUO7Rp();
				// One read can yield zero, one or several strings, which are dispatched in order
				// until the operation returns null.
				while (compId != null)
				{
					IMessageHeader com = textEncoder.VSDKCBx1Zd(compId);
					// Any strings still waiting after a rejected one are dropped, because the
					// method returns without starting another read.
					if (com == null)
					{
						DisconnectSession(rku, DisconnectedType.InvalidMessage);
						logger.Log(EmbeddedTextLoader.ReadEmbeddedString(17074), string.Format(EmbeddedTextLoader.ReadEmbeddedString(17102), rku.GetRemoteEndPoint(), MessageInvalidType.InvalidHeader), EmbeddedTextLoader.ReadEmbeddedString(21598), ErrorLevel.Standard);
						OnInvalidMessageReceived(rku.GetRemoteEndPoint(), MessageInvalidType.InvalidHeader);
						return;
					}
					Envelope mi = new Envelope(com, compId, rku.GetRemoteEndPoint());
					OnMessageReceived(rku, mi);
					compId = rku.lKSTDUO7Rp();
				}

				// Checked again because handling the messages may have disposed the server or
				// closed this session.
				if (!isDisposed && !rku.oPfjyklkDG())
				{
					// When this reports true, the session is closed as a size overflow instead of
					// reading further.
					if (rku.qYnTPTD3A9())
					{
						DisconnectSession(rku, DisconnectedType.InvalidMessage);
						logger.Log(EmbeddedTextLoader.ReadEmbeddedString(17074), string.Format(EmbeddedTextLoader.ReadEmbeddedString(17102), rku.GetRemoteEndPoint(), MessageInvalidType.MessageSizeOverflow), EmbeddedTextLoader.ReadEmbeddedString(21598), ErrorLevel.Standard);
						OnInvalidMessageReceived(rku.GetRemoteEndPoint(), MessageInvalidType.MessageSizeOverflow);
						return;
					}
					rku.GetStream().BeginRead(rku.bghT2cA67U(), rku.GjVTrSAHlb(), rku.LoiTssdRRe(), new AsyncCallback(OnAcceptCompleted), rku);
				}
			}
			catch (Exception ex)
			{
				// IO and disposal errors mean the link is gone; other exceptions are logged and
				// close the session, since no further read is scheduled.
				if (ex is System.IO.IOException || ex is System.ObjectDisposedException)
				{
					DisconnectSession(rku, DisconnectedType.NetworkInterrupted);
				}
				else
				{
					logger.Log(ex, EmbeddedTextLoader.ReadEmbeddedString(21598), ErrorLevel.High);
					DisconnectSession(rku, DisconnectedType.InvalidMessage);
				}
			}
		}
		#endregion

		[MethodImpl(MethodImplOptions.NoInlining)]
		public MessageSession() => Bootstrap.iQiGqWQ6D0QIJ();
    }
}
