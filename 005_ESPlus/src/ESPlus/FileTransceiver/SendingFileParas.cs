using System;
using System.Runtime.CompilerServices;

namespace ESPlus.FileTransceiver
{
    /// <summary>
    /// 大数据分批传送的参数。
    /// </summary>
    public class SendingFileParas
    {
        /// <summary>
        /// 分包间的间隔。单位毫秒。
        /// </summary>
        public Int32 SendingSpanInMSecs { [MethodImpl(MethodImplOptions.NoInlining)]get; [MethodImpl(MethodImplOptions.NoInlining)]set; }

        /// <summary>
        /// 分包尺寸，单位：字节。
        /// </summary>
        public Int32 FilePackageSize { [MethodImpl(MethodImplOptions.NoInlining)]get; [MethodImpl(MethodImplOptions.NoInlining)]set; }
    }
}
