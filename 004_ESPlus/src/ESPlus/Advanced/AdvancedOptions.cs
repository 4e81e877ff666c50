/*
 * Option flags added to BaseOptions: whether P2P is enabled, and whether communication uses the
 * asynchronous message queue.
 */
using System.Runtime.CompilerServices;

namespace ESPlus.Advanced
{
    public class AdvancedOptions : BaseOptions
    {
        public bool P2PEnabled { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

        /// <summary>
        /// 选择使用异步队列通信时有效。
        /// 异步队列是单一线程顺序调用Handler中的方法。
        /// 应用程序的报文处理模型和之前同步SOCKET发送完全相同。
        /// 唯一的区别时线程模型跟服务端一致。
        /// </summary>
        public bool AsynMessageQueueEnabled { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] set; }
    }
}
