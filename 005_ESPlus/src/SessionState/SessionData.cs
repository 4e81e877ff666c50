/*
 * Holds a revision number together with a list of chat bubbles.
 */
using System.Collections.Generic;
using ChatBubbles;

namespace SessionState
{
    internal class SessionData
    {
        public int Revision { get; set; }

        public List<ChatBubbleBase> Items { get; set; }
    }
}
