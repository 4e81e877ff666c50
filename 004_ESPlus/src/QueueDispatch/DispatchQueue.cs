/*
 * Holds items in a fixed-capacity circular queue and passes each one, in order, to a callback on
 * the thread that enqueued it. A volatile draining flag, set under a lock, lets one caller run the
 * drain loop while other callers only add their items.
 */
using System;
using System.Threading;
using ESBasic;
using ESBasic.ObjectManagement;

namespace QueueDispatch
{
	internal class DispatchQueue<T>
	{
		private CircleQueue<T> queue;

		private CbGeneric<T> callback;

		private byte[] buffer;

		private volatile bool draining = false;

		private object syncLock = new object();

		public byte[] Buffer
		{
			get
			{
				return buffer;
			}
		}

		public void Initialize(int a, CbGeneric<T> b, int c)
		{
			queue = new CircleQueue<T>(a);
			callback = b;
		}

		public bool IsDraining
		{
			get
			{
				return draining;
			}
		}

		public void WaitWhileFull()
		{
			while (queue.Full)
			{
				Thread.Sleep(5);
			}
		}

		public bool IsFull
		{
			get
			{
				return queue.Full;
			}
		}

		public void Enqueue(T item)
		{
			queue.Enqueue(item);
			Drain();
		}

		private void Drain()
		{
			if (draining || queue.Count == 0)
			{
				return;
			}
			lock (syncLock)
			{
				if (draining)
				{
					return;
				}
				draining = true;
			}
			try
			{
				while (queue.Count > 0)
				{
					T item = queue.Dequeue();
					callback(item);
				}
			}
			finally
			{
				draining = false;
			}
			// Checks again so that items added after the loop emptied the queue, but before the
			// flag was cleared, still get delivered.
			Drain();
		}
	}
}
