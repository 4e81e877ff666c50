/*
 * Buffers items in a fixed-capacity circular queue and passes each one, in order, to a single
 * callback. Enqueue drains the queue on the calling thread, and a dispatching flag lets only one
 * caller drain at a time while other callers just add items and return. Producers can call
 * WaitUntilNotFull before enqueueing to wait for room.
 */
using System;
using ESBasic;
using ESBasic.ObjectManagement;
using System.Threading;

namespace QueueDispatch
{
    internal class AsyncQueue<T>
    {
        private CircleQueue<T> queue;
        private CbGeneric<T> handler;
        private byte[] buffer;
        /// <summary>
        /// Volatile so that the unlocked check in Dispatch sees a value set by another thread.
        /// </summary>
        private volatile bool dispatching;
        private object locker;

        public byte[] Buffer
        {
            get { return buffer; }
        }

        public void Initialize(int capacity, CbGeneric<T> handler, int reserved)
        {
            queue = new CircleQueue<T>(capacity);
            this.handler = handler;
        }

        public bool IsDispatching
        {
            get { return dispatching; }
        }

        /// <summary>
        /// Polls every 5 ms, returns at once if there is already room, and never times out.
        /// </summary>
        public void WaitUntilNotFull()
        {
            while (true)
            {
                bool full = queue.Full;
                if (full)
                {
                    Thread.Sleep(5);
                    continue;
                }
                break;
            }
        }

        public bool IsFull
        {
            get { return queue.Full; }
        }

        public void Enqueue(T item)
        {
            queue.Enqueue(item);
            Dispatch();
        }

        private void Dispatch()
        {
            // This check takes no lock, and two threads can both pass it, so the flag is checked
            // again inside the lock.
            bool nothingToDo = dispatching || queue.Count == 0;
            if (nothingToDo)
            {
                return;
            }

            lock (locker)
            {
                bool busy = dispatching;
                if (busy)
                {
                    return;
                }

                dispatching = true;
            }

            try
            {
                while (queue.Count > 0)
                {
                    T item = queue.Dequeue();
                    handler(item);
                }
            }
            finally
            {
                dispatching = false;
            }
            // An item enqueued after the loop saw Count 0 but before the flag was cleared would
            // otherwise wait for the next Enqueue, so this extra pass picks it up.
            Dispatch();
        }
    }
}
