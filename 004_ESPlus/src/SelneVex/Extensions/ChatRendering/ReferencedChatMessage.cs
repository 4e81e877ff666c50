/*
 * Holds the details of a referenced chat message as settable properties: its ID, time, speaker and
 * message type, plus content fields for different kinds of message, such as text, an image object
 * with its size, a file name and size, or a card user ID. It has no logic or checks. Which fields
 * mean anything is left to the code that fills and reads it.
 */
using System;
using System.Drawing;
using System.Runtime.CompilerServices;

namespace SelneVex.Extensions.ChatRendering
{
    public class ReferencedChatMessage
    {
        /// <summary>
        /// Every property is a plain read-write auto-property, so any of them may stay null or
        /// default.
        /// </summary>
        public string MessageID { [MethodImpl(MethodImplOptions.NoInlining)]get; [MethodImpl(MethodImplOptions.NoInlining)]set; }

        public DateTime MessageTime { [MethodImpl(MethodImplOptions.NoInlining)]get; [MethodImpl(MethodImplOptions.NoInlining)]set; }

        public string SpeakerID { [MethodImpl(MethodImplOptions.NoInlining)]get; [MethodImpl(MethodImplOptions.NoInlining)]set; }

        /// <summary>
        /// Tells which of the content properties below apply; nothing here keeps them in step with
        /// it.
        /// </summary>
        public ChatMessageType ChatMessageType { [MethodImpl(MethodImplOptions.NoInlining)]get; [MethodImpl(MethodImplOptions.NoInlining)]set; }

        /// <summary>
        /// 文本型的内容。只有文本型的才需要设置【TextContent】
        /// </summary>
        public string TextContent { [MethodImpl(MethodImplOptions.NoInlining)]get; [MethodImpl(MethodImplOptions.NoInlining)]set; }

        /// <summary>
        /// Image内容
        /// </summary>
        public object Image { [MethodImpl(MethodImplOptions.NoInlining)]get; [MethodImpl(MethodImplOptions.NoInlining)]set; }

        /// <summary>
        ///  图片的大小
        /// </summary>
        public Size ImageSize { [MethodImpl(MethodImplOptions.NoInlining)]get; [MethodImpl(MethodImplOptions.NoInlining)]set; }

        /// <summary>
        ///  文件名
        /// </summary>
        public string FileName { [MethodImpl(MethodImplOptions.NoInlining)]get; [MethodImpl(MethodImplOptions.NoInlining)]set; }

        /// <summary>
        /// 文件大小
        /// </summary>
        public ulong FileSize { [MethodImpl(MethodImplOptions.NoInlining)]get; [MethodImpl(MethodImplOptions.NoInlining)]set; }
        /// <summary>
        /// 关联名片:名片ID
        /// </summary>
        public string CardUserID { [MethodImpl(MethodImplOptions.NoInlining)]get; [MethodImpl(MethodImplOptions.NoInlining)]set; }
    }
}
