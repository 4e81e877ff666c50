using System;
using System.Collections.Generic;
using System.Threading;

using ESBasic;
using SelneVex.Core;

namespace UserConnections
{
    /// <summary>
    /// Hands one connection's messages to the handler on a worker thread of its own, in the order they
    /// came, so reading goes on while the handler works. Prepare starts the worker; it ends once the
    /// connection's stream is disposed and the queue is empty. An exception from the handler is dropped.
    /// </summary>
    internal class AsynMessageQueue
    {
        private ConnectionKey owner;
        private CbGeneric<ConnectionKey, IMessage> handler;
        private Queue<IMessage> messages = new Queue<IMessage>();
        private Thread worker = null;

        public AsynMessageQueue(ConnectionKey owner, CbGeneric<ConnectionKey, IMessage> handler)
        {
            this.owner = owner;
            this.handler = handler;
        }

        public void Prepare()
        {
            lock (this.messages)
            {
                if (this.worker == null)
                {
                    this.worker = new Thread(this.Work);
                    this.worker.IsBackground = true;
                    this.worker.Start();
                }
            }
        }

        public void Enqueue(IMessage message)
        {
            lock (this.messages)
            {
                this.messages.Enqueue(message);
                Monitor.Pulse(this.messages);
            }
        }

        private void Work()
        {
            while (true)
            {
                IMessage message;
                lock (this.messages)
                {
                    while (this.messages.Count == 0)
                    {
                        if (this.owner.NetStreamDisposed)
                        {
                            return;
                        }
                        Monitor.Wait(this.messages, 1000);
                    }
                    message = this.messages.Dequeue();
                }

                try
                {
                    this.handler(this.owner, message);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
