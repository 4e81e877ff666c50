/*
 * Holds an integer Position alongside the session's list of chat items.
 */
using SelneVex.Extensions.ChatRendering;
using System.Collections.Generic;

namespace ChatSession
{
    internal class ChatSessionState
    {
        public int Position { get; set; }

        public List<IChatItem> ChatItems { get; set; }
    }
}
