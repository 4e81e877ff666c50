/*
 * Declares a disposable store of responses. Responses are pushed in and picked up by message type
 * and ID, and callbacks with a tag are registered for a type and ID.
 */
using System;

namespace ResponseCaching
{
    internal interface ConnectionSink : IDisposable
    {
        void PushResponse(PacketMessages.Message response);
        void RegisterCallback(int messageType, int messageID, Callbacks.CompletionCallback callback, object tag);
        PacketMessages.Message PickupResponse(int messageType, int messageID);

        int ResponseTTL { get; }
        int TimeoutSec { get; }

    }

}
