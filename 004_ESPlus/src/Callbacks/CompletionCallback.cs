/*
 * Declares a callback that receives an exception, a response message and an opaque state object.
 */
using System;

namespace Callbacks
{
    internal delegate void CompletionCallback(Exception ee, Messages.Message response, object state);
}
