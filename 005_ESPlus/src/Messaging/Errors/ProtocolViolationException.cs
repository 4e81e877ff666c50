using System;
using System.Runtime.CompilerServices;

namespace Messaging.Errors
{
    /// <summary>
    /// Thrown by the Deserialize methods when a length or offset does not fit inside the buffer or
    /// body.
    /// </summary>
    internal class ProtocolViolationException : Exception
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ProtocolViolationException()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ProtocolViolationException(string message)
            : base(message)
        {
        }  
    }
}
