/*
 * Implements both processor directions as identity functions that return the given message, null
 * included, unchanged.
 */
using AEntqiudPIfPRFVFidS;
using MessageModels;

namespace Messaging.Passthrough
{
    internal sealed class PassThroughProcessor : IProcessor
    {
        public Message ProcessForward(Message message)
        {
            return message;
        }

        public Message ProcessBackward(Message message)
        {
            return message;
        }
    }
}
