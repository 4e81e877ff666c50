// Stand-in for the outside chat library TalkBase, written from the project's callers.
// ChatMessageRecord: one stored chat message; the group-file control lists the file messages.

using System;

namespace TalkBase
{
    /// <summary>
    /// One chat message as the host keeps it. For a file message ContentString is the file name,
    /// SourceFileUrl where the file is (an http URL, or a local path once downloaded) and
    /// SourceFileSize its size in bytes.
    /// </summary>
    public class ChatMessageRecord
    {
        /// <summary>
        /// The message's own ID.
        /// </summary>
        public string GUID { get; set; }

        /// <summary>
        /// Who sent the message.
        /// </summary>
        public string SpeakerID { get; set; }

        public DateTime OccureTime { get; set; }

        public string ContentString { get; set; }

        public string SourceFileUrl { get; set; }

        public ulong SourceFileSize { get; set; }
    }
}
