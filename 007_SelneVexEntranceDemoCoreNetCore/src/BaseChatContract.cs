/*
 * Plain property bags for chat messages: the base type holds an identifier string, message time,
 * speaker and listener IDs and a message type, while two subclasses add either text content or raw
 * image bytes.
 */
using SelneVex.Extensions.ChatRendering;
using System;

namespace SelneVex.EntranceDemo.Core.NetCore
{
    public class BaseChatContract
    {
        public String Guid
        {
            get;
            set;
        }

        public DateTime MessageTime
        {
            get;
            set;
        }

        public String SpeakerID
        {
            get;
            set;
        }

        public String ListenerID
        {
            get;
            set;
        }

        public ChatMessageType ChatMessageType
        {
            get;
            set;
        }
    }

    public class EmotionTextChatContract : BaseChatContract
    {
        public String ContentStr
        {
            get;
            set;
        }
    }

    public class ImageChatContract : BaseChatContract
    {
        /// <summary>
        /// No size or format checks are made on these bytes here.
        /// </summary>
        public byte[] ImgData
        {
            get;
            set;
        }
    }
}
