using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using ESBasic;
using Protocol.Framing;
using SelneVex.Engine.Udp.Reliable;
using UdpSending;
using UdpSessionTypes;

namespace ReliableUdp
{
    /// <summary>
    /// The receiving side of a reliable UDP session: holds the data packets by stream ID, joins
    /// their fragments in order and hands each whole buffer on; reports what it holds and what is
    /// missing as feedback, and closes when the peer falls silent.
    /// </summary>
    internal class InUdpSession : UdpSessionBase
    {
        private UdpSocket udpSocket;
        private byte connectionID;
        private IPEndPoint remoteEndPoint;
        private string sessionKey;
        private int feedbackInterval;
        private int sessionTimeout;
        private bool duplex;
        private volatile bool isClosed;
        private DateTime lastActiveTime = DateTime.Now;
        private object locker = new object();
        /// <summary>
        /// Packets received ahead of nextStreamID.
        /// </summary>
        private SortedDictionary<ulong, PacketLimits> receivedCache = new SortedDictionary<ulong, PacketLimits>();
        private ulong nextStreamID = 1;
        private ulong maxReceivedID = 0;
        private MemoryStream fragments;
        private bool feedbackDue;
        private int elapsed;

        private event CbGeneric<UdpSessionBase, byte[]> DataReceived;
        private event CbGeneric<UdpSessionBase, SessionClosedCause> Closed;

        /// <summary>
        /// feedbackInterval in ms; sessionTimeout in seconds without any packet from the peer.
        /// </summary>
        public InUdpSession(UdpSocket udpSocket, byte connectionID, IPEndPoint remoteEndPoint, string sessionKey, int feedbackInterval, int sessionTimeout)
        {
            this.udpSocket = udpSocket;
            this.connectionID = connectionID;
            this.remoteEndPoint = remoteEndPoint;
            this.sessionKey = sessionKey;
            this.feedbackInterval = feedbackInterval;
            this.sessionTimeout = sessionTimeout;
        }

        public void AddDataReceived(CbGeneric<UdpSessionBase, byte[]> handler)
        {
            this.DataReceived += handler;
        }

        public void AddClosedHandler(CbGeneric<UdpSessionBase, SessionClosedCause> handler)
        {
            this.Closed += handler;
        }

        public void RemoveClosedHandler(CbGeneric<UdpSessionBase, SessionClosedCause> handler)
        {
            this.Closed -= handler;
        }

        /// <summary>
        /// Always false: this is the inbound side.
        /// </summary>
        public bool IsOpen()
        {
            return false;
        }

        public IPEndPoint GetRemoteEndPoint()
        {
            return this.remoteEndPoint;
        }

        public string GetSessionId()
        {
            return this.sessionKey;
        }

        /// <summary>
        /// The peer's per-process session ID carried in each datagram header.
        /// </summary>
        public byte GetConnectionID()
        {
            return this.connectionID;
        }

        /// <summary>
        /// True while an outbound session to the same peer exists as well.
        /// </summary>
        public bool IsDuplex()
        {
            return this.duplex;
        }

        public void SetDuplex(bool duplex)
        {
            this.duplex = duplex;
        }

        public void Close(SessionClosedCause cause, bool notify)
        {
            if (this.isClosed)
            {
                return;
            }
            this.isClosed = true;
            if (notify && this.Closed != null)
            {
                this.Closed(this, cause);
            }
        }

        /// <summary>
        /// A heartbeat is answered with a feedback too, so an idle sender still hears from here.
        /// </summary>
        public void OnHeartbeat()
        {
            this.lastActiveTime = DateTime.Now;
            lock (this.locker)
            {
                this.feedbackDue = true;
            }
        }

        /// <summary>
        /// Takes one data packet; duplicates and packets already handed on are dropped. Every
        /// packet, even a duplicate, makes a feedback due, so a lost feedback is answered again.
        /// </summary>
        public void ReceiveData(PacketLimits packet)
        {
            if (this.isClosed)
            {
                return;
            }
            this.lastActiveTime = DateTime.Now;
            lock (this.locker)
            {
                this.feedbackDue = true;
                ulong id = packet.Session;
                if (id < this.nextStreamID || this.receivedCache.ContainsKey(id))
                {
                    return;
                }
                this.receivedCache.Add(id, packet);
                if (id > this.maxReceivedID)
                {
                    this.maxReceivedID = id;
                }

                PacketLimits next;
                while (this.receivedCache.TryGetValue(this.nextStreamID, out next))
                {
                    this.receivedCache.Remove(this.nextStreamID);
                    this.nextStreamID++;
                    this.Deliver(next);
                }
            }
        }

        private void Deliver(PacketLimits packet)
        {
            ESBasic.DataBuffer body = packet.Body;
            switch (packet.Kind)
            {
                case FragmentMode.Whole:
                    byte[] data = new byte[body.Length];
                    Buffer.BlockCopy(body.Data, body.Offset, data, 0, body.Length);
                    this.RaiseDataReceived(data);
                    break;
                case FragmentMode.First:
                    this.fragments = new MemoryStream();
                    this.fragments.Write(body.Data, body.Offset, body.Length);
                    break;
                case FragmentMode.Middle:
                    if (this.fragments != null)
                    {
                        this.fragments.Write(body.Data, body.Offset, body.Length);
                    }
                    break;
                case FragmentMode.Last:
                    if (this.fragments != null)
                    {
                        this.fragments.Write(body.Data, body.Offset, body.Length);
                        byte[] whole = this.fragments.ToArray();
                        this.fragments = null;
                        this.RaiseDataReceived(whole);
                    }
                    break;
            }
        }

        private void RaiseDataReceived(byte[] data)
        {
            CbGeneric<UdpSessionBase, byte[]> handler = this.DataReceived;
            if (handler != null)
            {
                handler(this, data);
            }
        }

        /// <summary>
        /// The lowest ID not yet handed on, the highest ID received and the missing IDs between
        /// them, ending with the ID after the highest one, so the sender can release everything
        /// below the first missing ID.
        /// </summary>
        private FeedbackVacancyBody BuildFeedback()
        {
            List<ulong> vacancies = new List<ulong>();
            for (ulong id = this.nextStreamID; id <= this.maxReceivedID; id++)
            {
                if (!this.receivedCache.ContainsKey(id))
                {
                    vacancies.Add(id);
                }
            }
            vacancies.Add(Math.Max(this.maxReceivedID, this.nextStreamID - 1) + 1);
            return new FeedbackVacancyBody(this.nextStreamID, this.maxReceivedID, vacancies.ToArray());
        }

        /// <summary>
        /// Sends the feedback straight to the peer once per feedback interval when packets came in.
        /// </summary>
        public void Tick(int interval)
        {
            if (this.isClosed)
            {
                return;
            }
            this.elapsed += interval;
            if (this.elapsed < this.feedbackInterval)
            {
                return;
            }
            this.elapsed = 0;
            FeedbackVacancyBody body;
            lock (this.locker)
            {
                if (!this.feedbackDue)
                {
                    return;
                }
                this.feedbackDue = false;
                body = this.BuildFeedback();
            }
            this.udpSocket.Send(DataPacket.CreateFeedback(body).ToBytes(), this.remoteEndPoint);
        }

        /// <summary>
        /// The feedback while packets are missing, for the relayed path; null when nothing is
        /// missing.
        /// </summary>
        public FeedbackVacancyBody GetFeedbackVacancies()
        {
            lock (this.locker)
            {
                if (this.isClosed || this.maxReceivedID < this.nextStreamID)
                {
                    return null;
                }
                return this.BuildFeedback();
            }
        }

        public void CheckTimeout()
        {
            if ((DateTime.Now - this.lastActiveTime).TotalSeconds > this.sessionTimeout)
            {
                this.Close(SessionClosedCause.HeartBeatTimeout, true);
            }
        }

        public InUdpSessionState GetSessionState()
        {
            lock (this.locker)
            {
                FeedbackVacancyBody body = this.BuildFeedback();
                return new InUdpSessionState(this.remoteEndPoint, this.sessionKey, this.lastActiveTime, body.MinIDInReceivedCache, body.MaxIDInReceivedCache, body.VacancyIDArray.Length - 1);
            }
        }
    }
}
