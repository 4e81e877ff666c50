// Stand-in for the outside multimedia server OMCS (not available here): only the members 010 calls;
// the server's two events, each carrying the user ID.
using System;

namespace OMCS.Server
{
    public interface IMultimediaServer
    {
        /// <summary>
        /// Raised when a connection has sent a user ID that the verifier accepted.
        /// </summary>
        event Action<string> UserConnected;

        /// <summary>
        /// Raised when the connection of an accepted user closes.
        /// </summary>
        event Action<string> UserDisconnected;
    }
}
