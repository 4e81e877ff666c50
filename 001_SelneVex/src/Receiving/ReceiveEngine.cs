/*
 * Receives data grams for a reliable UDP sender, keeps them ordered by gram ID in a circular
 * receive buffer and rebuilds whole messages from fragment runs. Enqueue stores grams as they
 * arrive, and TryReadMessage pops one complete message from the head when one is ready. The
 * constructor starts the base cycle engine. Its DoDetect passes report missing IDs through
 * sender.SendAckList and adapt the pause between passes.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using ESBasic.Collections;
using ESBasic.Threading.Engines;
using SelneVex.Engine.Udp.Enhanced;

using App.ReliableUdp;
using GramProtocol;

namespace Receiving
{
    /// <summary>
    /// Orders received grams, joins fragments into messages and asks the sender for missing IDs.
    /// </summary>
    internal class ReceiveEngine : BaseCycleEngine
    {
        private ReliableUdpSender sender;
        /// <summary>
        /// Reset recreates this buffer with the same arguments, dropping every stored gram.
        /// </summary>
        private ReceivingCircleBuffer<BinaryGram> receiveBuffer = new ReceivingCircleBuffer<BinaryGram>(5000, 1);
        private ulong lastReadId = 0;
        private int detectIntervalMs = 80;
        private SortedArray<ulong> requestedIds = new SortedArray<ulong>();
        private int totalRequested = 0;
        private int elapsedMs = 0;

        public ReceiveEngine(ReliableUdpSender sender)
        {
            this.sender = sender;
            base.DetectSpanInSecs = 0;
            base.Start();
        }

        public void Enqueue(BinaryGram gram)
        {
            receiveBuffer.Add(gram.GetGramId(), gram);
        }

        public void Reset()
        {
            lastReadId = 0;
            receiveBuffer = new ReceivingCircleBuffer<BinaryGram>(5000, 1);
        }

        /// <summary>
        /// Returns a Whole gram's payload directly. For a First gram it walks the consecutive IDs
        /// after the head, summing payload lengths until a Last gram, and returns null if an ID in
        /// between is still empty. For example, First at 10, another fragment at 11 and Last at 12
        /// give fragmentCount 3, and all three are popped and joined in order.
        /// </summary>
        public byte[] TryReadMessage()
        {
            BinaryGram head = receiveBuffer.PeekHead();
            if (head == null)
            {
                return null;
            }

            if (head.GetGramType() == FragmentKind.Whole)
            {
                receiveBuffer.PopHead();
                return head.GetPayload();
            }

            // A head that is neither Whole nor First does not start a message, so an exception is
            // thrown.
            if (head.GetGramType() != FragmentKind.First)
            {
                throw new Exception(StringHelpers.DecodeBase64Unicode("RABhAHQAYQBGAHIAYQBnAG0AZQBuAHQAVAB5AHAAZQAgAGkAcwAgAFcAcgBvAG4AZwAgACEA"));
            }

            bool complete = false;
            int totalLength = head.GetPayloadLength();
            // fragmentCount includes the head, so HeadID + fragmentCount - 1 is the ID of the
            // fragment being examined.
            uint fragmentCount = 2;
            BinaryGram fragment = receiveBuffer.Peek(receiveBuffer.HeadID + fragmentCount - 1);
            while (fragment != null)
            {
                totalLength += fragment.GetPayloadLength();
                if (fragment.GetGramType() == FragmentKind.Last)
                {
                    complete = true;
                    break;
                }
                fragmentCount++;
                fragment = receiveBuffer.Peek(receiveBuffer.HeadID + fragmentCount - 1);
            }

            if (!complete)
            {
                return null;
            }

            byte[] message = new byte[totalLength];
            int position = 0;
            for (uint index = 0; index < fragmentCount; index++)
            {
                fragment = receiveBuffer.PopHead();
                Buffer.BlockCopy(fragment.GetPayloadBuffer(), fragment.GetPayloadOffset(), message, position, fragment.GetPayloadLength());
                position += fragment.GetPayloadLength();
            }
            lastReadId = receiveBuffer.HeadID - 1;
            return message;
        }

        public uint GetCount()
        {
            return receiveBuffer.Count;
        }

        public ulong GetMaxId()
        {
            return receiveBuffer.MaxID;
        }

        public int GetDetectIntervalMs()
        {
            return detectIntervalMs;
        }

        public ulong GetMinVacancyId()
        {
            return receiveBuffer.GetMinVacancyID();
        }

        /// <summary>
        /// Any exception thrown during a pass is caught and discarded.
        /// </summary>
        protected override bool DoDetect()
        {
            try
            {
                List<ulong> vacancyIds = receiveBuffer.GetVacancyIDs(50);
                // When the only vacancy reported is ID 1, no ack is sent and the interval is not
                // adjusted.
                if (vacancyIds.Count == 1 && vacancyIds[0] == 1)
                {
                    Thread.Sleep(detectIntervalMs);
                }
                else
                {
                    sender.SendAckList(receiveBuffer.Count, vacancyIds.ToArray());
                    requestedIds.Add(vacancyIds);
                    totalRequested += vacancyIds.Count;
                    Thread.Sleep(detectIntervalMs);
                    elapsedMs += detectIntervalMs;
                    AdjustDetectInterval();
                }
            }
            catch (Exception)
            {
            }
            return true;
        }

        /// <summary>
        /// After 2000 ms of sleep in passes that sent acks, the interval is multiplied by
        /// (totalRequested / requestedIds.Count - 0.4) and clamped to 10..1000 ms. For example, 30
        /// requested against a count of 10 gives a ratio of 3, so 80 ms becomes (3 - 0.4) * 80 =
        /// 208 ms. The counters reset either way.
        /// </summary>
        private void AdjustDetectInterval()
        {
            if (elapsedMs >= 2000)
            {
                if (requestedIds.Count > 1)
                {
                    float ratio = (float)totalRequested / (float)requestedIds.Count;
                    detectIntervalMs = (int)((ratio - 0.4) * detectIntervalMs);
                    if (detectIntervalMs > 1000)
                    {
                        detectIntervalMs = 1000;
                    }
                    if (detectIntervalMs < 10)
                    {
                        detectIntervalMs = 10;
                    }
                }
                elapsedMs = 0;
                totalRequested = 0;
                requestedIds.Clear();
            }
        }
    }
}
