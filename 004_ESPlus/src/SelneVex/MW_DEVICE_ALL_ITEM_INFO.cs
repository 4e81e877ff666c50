/*
 * Byte-packed structs for device records, enumeration results, status and update data laid out for
 * native code; Pack = 1 leaves no padding, so each field sits right after the one before.
 */
using System;
using SelneVex;
using System.Runtime.InteropServices;

namespace SelneVex
{
    /// <summary>
    /// 存储设备列表项结构体
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MW_DEVICE_ALL_ITEM_INFO
    {
        public UInt32 PID;//设备PID，可用以判断设备类型
        /// <summary>
        /// SN is inlined as exactly 16 bytes, giving 4 + 16 + 5 × 4 + 1 + 1 + 2 = 44 bytes for the
        /// struct.
        /// </summary>
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] SN;//设备SN
        public UInt32 produce_date;//生产日期
        public UInt32 all_capacity;//总空间,单位是MB
        public UInt32 free_capacity;//可用空间，单位是MB
        public UInt32 version;//版本号
        public UInt32 update_code;//升级码
        public byte status;//设备状态
        public byte update_ctrl_code;//是否允许升级
        public UInt16 reserved;//保留字段
    };

    /// <summary>
    /// 用于枚举操作结果的结构体
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MW_DEVICE_INFO_CTX
    {
        public UInt32 uiPID;//PID
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] ucSerialNum;//SN
        /// <summary>
        /// With the 16-byte serial and 1024-byte path inlined, the struct is 4 + 16 + 1024 + 4 + 4
        /// = 1052 bytes.
        /// </summary>
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 1024)]
        public byte[] ucDevPath;//设备路径
        public UInt32 uiProtocol;//接口类型   
        public UInt32 uiLocationID;//位置ID，主要用于标记Hub的USB端口号特征值
    }

    /// <summary>
    /// Packed to 4 + 4 + 2 + 1 + 1 = 12 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MW_DEVICE_STATUS
    {
        public UInt32 uiSysTime;
        public UInt32 uiSysStatus;
        public Int16 usReserved;
        public byte ucLoginStatus;
        public byte ucLedStatus;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MW_UPDADE_FILE_CTX
    {
        public MW_FILE_PROPERTY stFileProperty;
        /// <summary>
        /// pData is pointer-sized, so the struct's size differs between 32- and 64-bit processes.
        /// </summary>
        public IntPtr pData;
        public Int32 uiDateSize;
    }
}
