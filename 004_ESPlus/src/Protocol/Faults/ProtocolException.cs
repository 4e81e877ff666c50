/*
 * Thrown by the FromBytes parsers when a received byte span is malformed.
 */
using System;

namespace Protocol.Faults
{
    class ProtocolException:Exception
    {
        public ProtocolException() { }
        public ProtocolException(string msg) : base(msg) { }
    }
}
