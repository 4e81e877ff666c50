using System;

namespace ESPlus.Application.CustomizeInfo
{
    /// <summary> 处理异常类。
    /// </summary>
    public class HandingException : Exception
    {
        /// <summary> 构造函数。
        /// </summary>
        public HandingException():base()
        {
        }

        /// <summary> 构造函数。
        /// </summary>
        /// <param name="msg">提示信息。</param>
        public HandingException(string msg):base(msg)
        {

        }
    }

}
