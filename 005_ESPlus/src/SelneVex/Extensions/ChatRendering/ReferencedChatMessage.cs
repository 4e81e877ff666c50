using System;

namespace SelneVex.Extensions.ChatRendering
{
    /// <summary>
    /// 被引用的聊天消息
    /// </summary>
    public class ReferencedChatMessage
    {
        /// <summary>
        /// 消息ID
        /// </summary>
        public string MessageID { get; set; }

        /// <summary>
        /// 消息时间
        /// </summary>
        public DateTime MessageTime { get; set; }

        /// <summary>
        /// 发言者ID
        /// </summary>
        public string SpeakerID { get; set; }

        /// <summary>
        /// 消息类型
        /// </summary>
        public ChatMessageType ChatMessageType { get; set; } = ChatMessageType.TextEmotion;

        /// <summary>
        /// 文本内容
        /// </summary>
        public string TextContent { get; set; }

        /// <summary>
        /// 图片
        /// </summary>
        public object Image { get; set; }

        /// <summary>
        /// 图片的尺寸
        /// </summary>
        public System.Drawing.Size ImageSize { get; set; } = new System.Drawing.Size(46, 46);

        /// <summary>
        /// 文件名
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// 文件大小
        /// </summary>
        public UInt64 FileSize { get; set; }

        /// <summary>
        /// 消息卡片化出的用户的User ID
        /// </summary>
        public string CardUserID { get; set; }
    }
}
