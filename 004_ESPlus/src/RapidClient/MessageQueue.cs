using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using ESBasic.Loggers;
using Messages;
using SelneVex;
using Sinks;

namespace RapidClient
{
    /// <summary>
    /// The client's receive queue, which the receive path's resolver takes as the controller of
    /// every message type. An answer to one of the client's own requests (a type registered through
    /// AddKey from the rooms' PushKeyList) goes at once to the response queue, where the waiting call
    /// picks it up. Any other message goes to the first controller whose CanProcess takes its type:
    /// on the receiving thread, or with the async queue on, in order of arrival on a thread of the
    /// queue's own, so a controller that waits for an answer does not hold up the receiving. A reply
    /// the controller gives back is sent through the channel.
    /// </summary>
    internal class MessageQueue : ControllerBase, ESPlus.Core.IKeyRangeSink, IEnumerable<ControllerBase>, IDisposable
    {
        private ControllerBase[] controllers;
        private ResponseQueue2.ISendThrottle responseQueue;
        private HashSet<int> responseKeys = new HashSet<int>();
        private PeerTransport.MessageChannel channel;
        private IAgileLogger logger = new EmptyAgileLogger();
        private bool asyncEnabled;
        private bool groupRelationEnabled;
        private BlockingCollection<Message> queue;

        public MessageQueue(ControllerBase[] controllers, ResponseQueue2.ISendThrottle responseQueue)
        {
            this.controllers = controllers;
            this.responseQueue = responseQueue;
        }

        public void AddKey(int key)
        {
            this.responseKeys.Add(key);
        }

        /// <summary>
        /// Read by Start.
        /// </summary>
        public void SetAsyncEnabled(bool value)
        {
            this.asyncEnabled = value;
        }

        public void SetChannel(PeerTransport.MessageChannel value)
        {
            this.channel = value;
        }

        public void SetLogger(IAgileLogger value)
        {
            this.logger = value;
        }

        /// <summary>
        /// The server's setting from the logon answer.
        /// </summary>
        public void SetGroupRelationEnabled(bool value)
        {
            this.groupRelationEnabled = value;
        }

        public bool GetGroupRelationEnabled()
        {
            return this.groupRelationEnabled;
        }

        /// <summary>
        /// With the async queue on, starts the thread that hands the queued messages on.
        /// </summary>
        public void Start()
        {
            if (!this.asyncEnabled)
            {
                return;
            }
            this.queue = new BlockingCollection<Message>();
            Thread thread = new Thread(this.Run);
            thread.IsBackground = true;
            thread.Start();
        }

        public bool CanProcess(int messageType)
        {
            return true;
        }

        public Message ProcessMessage(Message message)
        {
            if (this.responseKeys.Contains(message.GetHeader().GetPriority()))
            {
                this.responseQueue.PushResponse(message);
                return null;
            }
            if (this.queue == null)
            {
                this.Dispatch(message);
                return null;
            }
            try
            {
                this.queue.Add(message);
            }
            catch (InvalidOperationException)
            {
                // Disposed: messages that come later are dropped.
            }
            return null;
        }

        private void Run()
        {
            foreach (Message message in this.queue.GetConsumingEnumerable())
            {
                this.Dispatch(message);
            }
        }

        private void Dispatch(Message message)
        {
            int messageType = message.GetHeader().GetPriority();
            foreach (ControllerBase controller in this.controllers)
            {
                if (!controller.CanProcess(messageType))
                {
                    continue;
                }
                try
                {
                    Message reply = controller.ProcessMessage(message);
                    if (reply != null)
                    {
                        this.channel.Send(reply, true, ActionTypeOnChannelIsBusy.Continue);
                    }
                }
                catch (Exception ex)
                {
                    this.logger.Log(ex, "MessageQueue.Dispatch", ErrorLevel.Standard);
                }
                return;
            }
        }

        /// <summary>
        /// The resolver of the receive path sees the queue as its one controller.
        /// </summary>
        public IEnumerator<ControllerBase> GetEnumerator()
        {
            yield return this;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        public void Dispose()
        {
            if (this.queue != null)
            {
                this.queue.CompleteAdding();
            }
        }
    }
}
