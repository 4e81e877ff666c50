/*
 * Completion delegate signatures; each hands back a caller-supplied tag object.
 */
namespace ESPlus.Application
{
    using System;

    public delegate void CallbackHandler(System.Exception ee, byte[] response, object tag);

    public delegate void ResultHandler(bool succeed, object tag);
}
