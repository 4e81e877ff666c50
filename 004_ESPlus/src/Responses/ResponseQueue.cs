using System;
using System.Collections.Generic;
using System.Threading;
using Callbacks;
using Messages;

namespace Responses
{
    /// <summary>
    /// Hands the responses that come in to the calls waiting for them, matched by message type and
    /// call ID (the request's message ID). A response may come before its caller asks for it; it is
    /// then kept for ResponseTTL seconds. A caller waits at most TimeoutSec seconds. Zero sets no
    /// limit to either.
    /// </summary>
    internal class ResponseQueue : ResponseQueue2.ISendThrottle
    {
        private int responseTTL;
        private int timeoutSec;
        private object locker = new object();
        private Dictionary<long, ArrivedResponse> arrivedResponses = new Dictionary<long, ArrivedResponse>();
        private Dictionary<long, WaitingCallback> waitingCallbacks = new Dictionary<long, WaitingCallback>();
        private Timer timer;
        private Transport.ClientSettings connection;

        public ResponseQueue(int responseTTL, int timeoutSec)
        {
            this.responseTTL = responseTTL;
            this.timeoutSec = timeoutSec;
            this.timer = new Timer(new TimerCallback(this.OnTimer), null, 1000, 1000);
        }

        public int ResponseTTL
        {
            get { return this.responseTTL; }
        }

        public int TimeoutSec
        {
            get { return this.timeoutSec; }
        }

        /// <summary>
        /// Ties the queue to the connection its responses come on: when that connection is lost,
        /// the calls waiting for a response fail at once instead of waiting out their time.
        /// </summary>
        public void Attach(Transport.ClientSettings connection)
        {
            this.connection = connection;
            connection.ConnectionInterrupted += this.OnConnectionInterrupted;
        }

        private void OnConnectionInterrupted()
        {
            List<WaitingCallback> failed;
            lock (this.locker)
            {
                failed = new List<WaitingCallback>(this.waitingCallbacks.Values);
                this.waitingCallbacks.Clear();
                Monitor.PulseAll(this.locker);
            }
            foreach (WaitingCallback waiting in failed)
            {
                waiting.Callback(new System.IO.IOException(ConnectionLost), null, waiting.Tag);
            }
        }

        private const string ConnectionLost = "The connection was lost before the response came.";

        private static long GetKey(int messageType, int callID)
        {
            return ((long)messageType << 32) | (uint)callID;
        }

        public void PushResponse(Message response)
        {
            long key = GetKey(response.GetHeader().GetPriority(), response.GetHeader().MessageID);
            WaitingCallback waiting;
            lock (this.locker)
            {
                if (this.waitingCallbacks.TryGetValue(key, out waiting))
                {
                    this.waitingCallbacks.Remove(key);
                }
                else
                {
                    this.arrivedResponses[key] = new ArrivedResponse(response);
                    Monitor.PulseAll(this.locker);
                    return;
                }
            }
            waiting.Callback(null, response, waiting.Tag);
        }

        /// <summary>
        /// The callback is called once: with the response, or with a TimeoutException when none
        /// came in TimeoutSec seconds.
        /// </summary>
        public void RegisterCallback(int messageType, int callID, CompletionCallback callback, object tag)
        {
            long key = GetKey(messageType, callID);
            ArrivedResponse arrived;
            lock (this.locker)
            {
                if (this.arrivedResponses.TryGetValue(key, out arrived))
                {
                    this.arrivedResponses.Remove(key);
                }
                else
                {
                    this.waitingCallbacks[key] = new WaitingCallback(callback, tag, this.timeoutSec);
                    return;
                }
            }
            callback(null, arrived.Response, tag);
        }

        /// <summary>
        /// Waits for the response; throws a TimeoutException when none came in TimeoutSec seconds,
        /// and an IOException when the attached connection is lost meanwhile.
        /// </summary>
        public Message PickupResponse(int messageType, int callID)
        {
            long key = GetKey(messageType, callID);
            DateTime deadline = DateTime.Now.AddSeconds(this.timeoutSec);
            lock (this.locker)
            {
                while (true)
                {
                    ArrivedResponse arrived;
                    if (this.arrivedResponses.TryGetValue(key, out arrived))
                    {
                        this.arrivedResponses.Remove(key);
                        return arrived.Response;
                    }
                    if (this.connection != null && !this.connection.IsConnected())
                    {
                        throw new System.IO.IOException(ConnectionLost);
                    }
                    if (this.timeoutSec <= 0)
                    {
                        Monitor.Wait(this.locker);
                        continue;
                    }
                    TimeSpan left = deadline - DateTime.Now;
                    if (left <= TimeSpan.Zero)
                    {
                        throw new TimeoutException(string.Format("No response of type {0} to call {1} within {2} seconds.", messageType, callID, this.timeoutSec));
                    }
                    Monitor.Wait(this.locker, left);
                }
            }
        }

        /// <summary>
        /// Once a second: drops responses kept longer than ResponseTTL and fails the callbacks
        /// whose time is up.
        /// </summary>
        private void OnTimer(object state)
        {
            List<WaitingCallback> expired = new List<WaitingCallback>();
            DateTime now = DateTime.Now;
            lock (this.locker)
            {
                if (this.responseTTL > 0)
                {
                    foreach (KeyValuePair<long, ArrivedResponse> pair in new List<KeyValuePair<long, ArrivedResponse>>(this.arrivedResponses))
                    {
                        if ((now - pair.Value.ArrivedTime).TotalSeconds > this.responseTTL)
                        {
                            this.arrivedResponses.Remove(pair.Key);
                        }
                    }
                }
                foreach (KeyValuePair<long, WaitingCallback> pair in new List<KeyValuePair<long, WaitingCallback>>(this.waitingCallbacks))
                {
                    if (pair.Value.Deadline.HasValue && now > pair.Value.Deadline.Value)
                    {
                        this.waitingCallbacks.Remove(pair.Key);
                        expired.Add(pair.Value);
                    }
                }
            }
            foreach (WaitingCallback waiting in expired)
            {
                waiting.Callback(new TimeoutException(string.Format("No response within {0} seconds.", this.timeoutSec)), null, waiting.Tag);
            }
        }

        public void Dispose()
        {
            this.timer.Dispose();
        }

        private class ArrivedResponse
        {
            public ArrivedResponse(Message response)
            {
                this.Response = response;
                this.ArrivedTime = DateTime.Now;
            }

            public Message Response;
            public DateTime ArrivedTime;
        }

        private class WaitingCallback
        {
            public WaitingCallback(CompletionCallback callback, object tag, int timeoutSec)
            {
                this.Callback = callback;
                this.Tag = tag;
                if (timeoutSec > 0)
                {
                    this.Deadline = DateTime.Now.AddSeconds(timeoutSec);
                }
            }

            public CompletionCallback Callback;
            public object Tag;
            public DateTime? Deadline;
        }
    }
}
