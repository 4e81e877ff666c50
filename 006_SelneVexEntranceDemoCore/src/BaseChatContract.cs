using SelneVex.Extensions.ChatRendering;


#region using

using System;

#endregion

namespace SelneVex.EntranceDemo.Core
{
    /// <summary>
    /// Common header for chat messages: id, send time, sender, receiver and kind. Subclasses add
    /// the payload, text or image bytes; the base carries none.
    /// </summary>
    public class BaseChatContract
    {
        /// <summary>
        /// 消息GUID
        /// </summary>
        public string Guid { get; set; }

        /// <summary>
        /// 发出消息的时间
        /// </summary>
        public DateTime MessageTime { get; set; }
        
        /// <summary>
        ///     消息发起人
        /// </summary>
        public string SpeakerID { get; set; }

        /// <summary>
        ///     消息接收人
        /// </summary>
        public string ListenerID { get; set; }

        /// <summary>
        ///     消息主题类型
        /// </summary>
        public ChatMessageType ChatMessageType { get; set; }
    }

    /// <summary>
    /// Text message; emoticons travel inside ContentStr alongside plain text.
    /// </summary>
    public class EmotionTextChatContract : BaseChatContract
    {
        /// <summary>
        ///     文本字符串
        /// </summary>
        public string ContentStr { get; set; }
    }

    /// <summary>
    /// Image message carrying the raw picture bytes in ImgData.
    /// </summary>
    public class ImageChatContract : BaseChatContract
    {
        /// <summary>
        /// 存储图片的二进制
        /// </summary>
        public byte[] ImgData { get; set; }
    }
}
