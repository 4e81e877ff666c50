/*
 * Sends a file from a starting offset to a destination user as a series of packages written to a
 * transfer handler, and reports progress, completion or disruption through events. StartSend runs
 * SendFile on a pooled task or on a dedicated thread. SendFile reads the file in buffer-sized
 * chunks, cuts each chunk into blocks and writes them as numbered packages. Disrupt and
 * CheckNetworkSpeed are called from other threads and set the volatile isStopped flag so the loop
 * ends. RaiseDisrupted makes the disruption event fire at most once. Block size, buffer size and
 * interval are read when SendFile starts, so set them before StartSend.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using ESBasic.Helpers;
using ESBasic.Loggers;
using ESPlus.FileTransceiver;
using EmbeddedTextCodec;

namespace FileSending
{
	internal class FileSendTask : FileTransferNotification.TransceiverBase
	{
		/// <summary>
		/// Sends the file at filePath to destUserID from startOffset on (0 for a new transfer).
		/// </summary>
		public FileSendTask(IAgileLogger logger, FileHandling.TransferHandlerBase packageChannel, string filePath, string destUserID, ulong startOffset)
		{
			this.logger = logger;
			this.packageChannel = packageChannel;
			this.filePath = filePath;
			this.destUserID = destUserID;
			this.startOffset = startOffset;
			this.disruptLocker = new object();
		}

		/// <summary>
		/// Each event starts with an empty delegate, so raising it with no subscribers does not
		/// throw.
		/// </summary>
		public event CbFileSendedProgress FileTransProgress = delegate { };

		public event CbFileTransDisruptted FileTransDisruptted = delegate { };

		public event CbFileTransCompleted FileTransCompleted = delegate { };

		public bool IsSendingPaused()
		{
			return false;
		}

		public void AssignProjectId(string a)
		{
			this.projectID = a;
		}

		public string ProjectID
		{
			get
			{
				return this.projectID;
			}
		}

		public string ProjectName
		{
			get
			{
				return FileHelper.GetFileNameNoPath(this.filePath);
			}
		}

		public int GetBlockSize()
		{
			return this.blockSize;
		}

		public void SetBlockSize(int a)
		{
			this.blockSize = a;
		}

		public int GetRetryInterval()
		{
			return this.retryInterval;
		}

		public void SetRetryInterval(int a)
		{
			this.retryInterval = a;
		}

		public ulong TotalSize
		{
			get
			{
				// Reads the size from disk on every call, whereas fileLength is captured once when
				// sending starts.
				return FileHelper.GetFileSize(this.filePath);
			}
		}

		public int GetReadBufferSize()
		{
			return this.readBufferSize;
		}

		public void SetReadBufferSize(int a)
		{
			this.readBufferSize = a;
		}

		public FileTransferingProgress CreateProgress()
		{
			// Builds a snapshot of the current counters, which SendFile updates on its own thread.
			return new FileTransferingProgress(this.projectID, this.fileLength, this.sentSize);
		}

		public void StartSend(bool a)
		{
			if (a)
			{
				Task.Run(new Action(this.SendFile));
				return;
			}
			this.sendThread = new Thread(new ParameterizedThreadStart(this.SendThreadProc));
			this.sendThread.Start();
		}

		private void SendThreadProc(object a)
		{
			this.SendFile();
		}

		private void SendFile()
		{
			this.sendThreadStarted = true;
			FileStream fileStream = null;
			try
			{
				fileStream = new FileStream(this.filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
				fileStream.Seek((long)this.startOffset, SeekOrigin.Begin);
				this.fileLength = (ulong)fileStream.Length;
				this.sentSize = this.startOffset;
				// The buffer is made at least one block long so that a full buffer holds one or
				// more whole blocks.
				if (this.readBufferSize < this.blockSize)
				{
					this.readBufferSize = this.blockSize;
				}
				byte[] readBuffer = new byte[this.readBufferSize];
				byte[] block = new byte[this.blockSize];
				byte packageIndex = 0;
				while (this.sentSize < this.fileLength && !this.isStopped)
				{
					ulong remaining = this.fileLength - this.sentSize;
					if (remaining > (ulong)readBuffer.Length)
					{
						FileHelper.ReadFileData(fileStream, readBuffer, readBuffer.Length, 0);
					}
					else
					{
						// The last read shrinks the buffer to exactly the remaining bytes, so the
						// block split below covers only real file data.
						readBuffer = new byte[remaining];
						FileHelper.ReadFileData(fileStream, readBuffer, (int)remaining, 0);
					}
					this.fileDataRead = true;

					// Example: a 10000-byte buffer and 4096-byte blocks give 2 full blocks and a
					// 1808-byte tail.
					int blockCount = readBuffer.Length / this.blockSize;
					int lastBlockLength = readBuffer.Length % this.blockSize;
					for (int i = 0; i < blockCount; i++)
					{
						if (this.isStopped)
						{
							break;
						}
						Buffer.BlockCopy(readBuffer, i * this.blockSize, block, 0, this.blockSize);
						// sentSize is counted before the write, so progress includes the package
						// about to be handed to the channel.
						this.sentSize += (ulong)block.Length;
						FilePackage package = new FilePackage(this.projectID, ++packageIndex, block, PackageType.FileTransferingPackage);
						int waitCount = 0;
						// Throttles while 3 or more packages are pending, polling every 5 ms for
						// at most 200 rounds (about one second), then writes anyway.
						while (this.packageChannel.GetPendingCount() >= 3 && waitCount < 200)
						{
							waitCount++;
							Thread.Sleep(5);
						}
						this.packageChannel.WritePackage(this.destUserID, package);
						this.FileTransProgress(this.ProjectID, this.fileLength, this.sentSize);
						if (this.retryInterval > 0 && !this.isStopped)
						{
							Thread.Sleep(this.retryInterval);
						}
					}

					// The tail gets its own array sized to the remainder, and it is written
					// without the pending-count wait.
					if (lastBlockLength > 0 && !this.isStopped)
					{
						byte[] lastBlock = new byte[lastBlockLength];
						Buffer.BlockCopy(readBuffer, blockCount * this.blockSize, lastBlock, 0, lastBlockLength);
						this.sentSize += (ulong)lastBlock.Length;
						FilePackage lastPackage = new FilePackage(this.projectID, ++packageIndex, lastBlock, PackageType.FileTransferingPackage);
						this.packageChannel.WritePackage(this.destUserID, lastPackage);
						this.FileTransProgress(this.ProjectID, this.fileLength, this.sentSize);
						if (this.retryInterval > 0 && !this.isStopped)
						{
							Thread.Sleep(this.retryInterval);
						}
					}
				}
				fileStream.Close();

				// A NetworkSpeedSlow stop is not reported here because CheckNetworkSpeed has
				// already raised that event.
				if (!this.isStopped)
				{
					this.FileTransCompleted(this.ProjectID);
				}
				else if (this.disruptedType != FileTransDisrupttedType.NetworkSpeedSlow)
				{
					this.RaiseDisrupted(this.disruptedType, this.disruptedCause);
				}
			}
			catch (Exception ee)
			{
				// Any failure while opening, reading or writing is reported as InnerError with the
				// exception message, and the stream is closed afterwards.
				this.logger.Log(ee, EmbeddedTextLoader.ReadEmbeddedString(6066), ErrorLevel.High);
				this.RaiseDisrupted(FileTransDisrupttedType.InnerError, ee.Message);
				if (fileStream != null)
				{
					fileStream.Close();
				}
			}
		}

		public void Disrupt(FileTransDisrupttedType a, string b)
		{
			this.isStopped = true;
			this.disruptedType = a;
			this.disruptedCause = b;
			// Only a destination cancel with this cause is reported at once; other disruptions are
			// reported by SendFile after its loop sees isStopped.
			bool flag = a == FileTransDisrupttedType.DestCancel && b == EmbeddedTextLoader.ReadEmbeddedString(6150);
			if (flag)
			{
				this.RaiseDisrupted(this.disruptedType, this.disruptedCause);
			}
		}

		private void RaiseDisrupted(FileTransDisrupttedType a, string b)
		{
			lock (this.disruptLocker)
			{
				// A later call from another thread returns here, so subscribers see one disruption
				// per task.
				if (this.disruptedNotified)
				{
					return;
				}
				this.disruptedNotified = true;
				this.FileTransDisruptted(this.ProjectID, a, b);
			}
		}

		/// <summary>
		/// Meant to be called periodically. The first call only records a baseline. A later call
		/// that finds no progress since the previous one stops the transfer and picks a cause from
		/// how far SendFile got.
		/// </summary>
		public void CheckNetworkSpeed()
		{
			if (this.isStopped)
			{
				return;
			}
			if (!this.speedCheckStarted)
			{
				this.lastSentSize = this.sentSize;
				this.speedCheckStarted = true;
				return;
			}
			// sentSize only grows while sending, so this unsigned difference is zero exactly when
			// nothing was sent since the last check.
			ulong num = this.sentSize - this.lastSentSize;
			if (num != 0UL)
			{
				this.lastSentSize = this.sentSize;
				return;
			}
			this.isStopped = true;
			if (!this.sendThreadStarted)
			{
				this.disruptedType = FileTransDisrupttedType.SendThreadNotStarted;
			}
			else if (!this.fileDataRead)
			{
				this.disruptedType = FileTransDisrupttedType.ReadFileBlocked;
			}
			else
			{
				this.disruptedType = FileTransDisrupttedType.NetworkSpeedSlow;
			}
			this.RaiseDisrupted(this.disruptedType, this.disruptedCause);
		}

		static FileSendTask()
		{
			FileSendTask.random = new Random();
		}

		private FileHandling.TransferHandlerBase packageChannel;

		private IAgileLogger logger;

		/// <summary>
		/// Written by Disrupt and CheckNetworkSpeed on other threads and read by the send loop,
		/// hence volatile.
		/// </summary>
		private volatile bool isStopped;

		private FileTransDisrupttedType disruptedType;

		private string filePath;

		private string destUserID;

		private ulong startOffset;

		private ulong fileLength;

		private ulong sentSize;

		private bool sendThreadStarted;

		private bool fileDataRead;

		private string projectID;

		private int blockSize;

		private int retryInterval;

		private int readBufferSize;

		private Thread sendThread;

		private static Random random;

		private string disruptedCause;

		/// <summary>
		/// Guarded by disruptLocker; once true, RaiseDisrupted ignores further calls.
		/// </summary>
		private bool disruptedNotified;

		private object disruptLocker;

		/// <summary>
		/// sentSize as of the previous CheckNetworkSpeed call.
		/// </summary>
		private ulong lastSentSize;

		private bool speedCheckStarted;
	}
}
