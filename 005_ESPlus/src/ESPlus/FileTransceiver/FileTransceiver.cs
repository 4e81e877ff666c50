using System;
using ESBasic;
using System.Runtime.CompilerServices;

namespace ESPlus.FileTransceiver
{
    /// <summary>
    /// 通用的文件传送接收包。
    /// </summary>
    [Serializable]
   public class FilePackage
    {
        /// <summary>
        /// 对应的传送项目ID
        /// </summary>
       public string ProjectID { [MethodImpl(MethodImplOptions.NoInlining)]get; [MethodImpl(MethodImplOptions.NoInlining)]set; }

        /// <summary>
        /// Data的索引，从0开始。
        /// </summary>
       public byte Index { [MethodImpl(MethodImplOptions.NoInlining)]get; [MethodImpl(MethodImplOptions.NoInlining)]set; }

        /// <summary>
        /// 要传送的数据
        /// </summary>
       public byte[] Data { [MethodImpl(MethodImplOptions.NoInlining)]get; [MethodImpl(MethodImplOptions.NoInlining)]set; }

        /// <summary>
        /// 对应的分包类型。
        /// </summary>
       public PackageType PackageType { [MethodImpl(MethodImplOptions.NoInlining)]get; [MethodImpl(MethodImplOptions.NoInlining)]set; }
    }

   /// <summary>
   /// 文件夹文件传输是下一个文件的信息
   /// </summary>
   public class FoldTransferingNextFileInfo
   {
       /// <summary>
       /// 文件相对于文件夹上级目录的路径。
       /// </summary>
       public string RelativeFilePath { get; set; }

       /// <summary>
       /// 文件长度
       /// </summary>
       public UInt64 FileLength { get; set; }
   }  
}
