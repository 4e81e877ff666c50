/*
 * Builds Message objects, leaving the actual construction to subclasses through CreateResult2 and
 * CreateInstance. The overloads without a header stamp each message with a new ID from a shared
 * counter and use an embedded default tag unless one is given. The header overload reuses the
 * incoming header's IDs instead. SwapUserIds builds a header addressed back to the sender.
 */
using System;
using System.Threading;
using ChannelMessages;
using Contracts;
using EmbeddedTextCodec;
using MessageModels;

namespace App.Messaging
{
    abstract class MessageRouter : MessageFactory, ConnectionInfo
    {
        private int m_recordCounter;
        public abstract ConnectionMode GetSessionState();
        public abstract Message CreateResult2<T>(string userID, int messageType, T nativeObj, string tag, int messageID) where T : class;

        public abstract TResult CreateInstance<TResult>(Message message) where TResult : class, new();

        /// <summary>
        /// Wraps before overflow: at Int32.MaxValue the counter is reset to 0, so the next ID is 1
        /// again.
        /// </summary>
        private int NextMessageID()
        {
            if (this.m_recordCounter == Int32.MaxValue)
            {
                this.m_recordCounter = 0;
            }
            return Interlocked.Increment(ref this.m_recordCounter);
        }

        public Message CreateResult(string a, int b)
            => CreateResult2<EmptyContract>(a, b, null, EmbeddedTextLoader.ReadEmbeddedString(2714), NextMessageID());


        public Message CreateResult<T>(string userID, int messageType, T nativeObj) where T : class
            => CreateResult2<T>(userID, messageType, nativeObj, EmbeddedTextLoader.ReadEmbeddedString(2714), NextMessageID());

        public Message CreateResult<T>(string userID, int messageType, T nativeObj, string tag) where T : class
            => CreateResult2<T>(userID, messageType, nativeObj, tag, NextMessageID());


        /// <summary>
        /// Keeps the incoming MessageID and passes DestUserID in the tag position.
        /// </summary>
        public Message CreateResult<T>(MessageHeader head, T nativeObj) where T : class
            => CreateResult2<T>(head.UserID, head.MessageType, nativeObj, head.DestUserID, head.MessageID);


        public MessageHeader SwapUserIds(MessageHeader head)
        {
            // Clones so the caller's header stays unchanged; a header from A to B comes back from
            // B to A.
            MessageHeader destHead = (MessageHeader)head.Clone();
            destHead.UserID = head.DestUserID;
            destHead.DestUserID = head.UserID;
            return destHead;
        }
    }
}
