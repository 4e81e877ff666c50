/*
 * Callback shapes: exception, response bytes and tag; or a success flag and tag.
 */
using System;

namespace ESPlus.Application
{
    public delegate void CallbackHandler(Exception ee, byte[] response, object tag);

    public delegate void ResultHandler(bool succeed, object tag);
}
