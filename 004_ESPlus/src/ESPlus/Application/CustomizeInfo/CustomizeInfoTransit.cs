/*
 * Defines an exception with an optional message, a generic holder pairing a handler with any tag
 * object, and a customize handler that ignores its input.
 */
using System;
using SelneVex;
using ESBasic;
using ESBasic.Logger;

namespace ESPlus.Application.CustomizeInfo
{
    public class HandingException : Exception
    {
        public HandingException()
            : base()
        { }

        public HandingException(string msg)
            : base(msg)
        { }
    }
   
    /// <summary>
    /// Both fields are set once in the constructor and exposed only through getters, so the pair
    /// cannot change after creation.
    /// </summary>
    public class CallbackState<THandler>
    {
        THandler handler;
        object tag;

        public CallbackState(THandler _handler, object _tag)
        {
            handler = _handler;
            tag = _tag;
        }

        public THandler Handler
        {
            get
            {
                return handler;
            }
        }

        public object Tag
        {
            get
            {
                return tag;
            }
        }
    }

    /// <summary>
    /// 一个不做任何事情的空处理器。
    /// </summary>
    public class EmptyCustomizeHandler : ICustomizeHandler
    {
        #region ICustomizeHandler 成员

        /// <summary>
        /// Discards the information; nothing is stored.
        /// </summary>
        public void HandleInformation(string sourceUserID, ClientType clientType, int informationType, byte[] info)
        {
            
        }

        public byte[] HandleQuery(string sourceUserID, ClientType clientType, int requestInfoType, byte[] requestInfo)
        {
            // Every query yields null rather than an empty array.
            return null;
        }

        #endregion
    }
}
