/*
 * Turns a file-transfer disruption type into a readable Chinese message for display. For some
 * types the wording depends on whether the caller is the sending or the receiving side.
 */
using ESPlus.Application.FileTransfering;
using ESPlus.FileTransceiver;

namespace ESPlus.Application.FileTransfering
{
    public class FileTransferingHelper
    {
        /// <summary>
        /// The isSender flag only matters for InnerError, DestCancel, DestInnerError and
        /// ActiveCancel, which each have two wordings. For DestCancel, a sender is told that the
        /// receiver stopped the transfer, and a receiver is told that the sender did. Every other
        /// matched type returns the same text on both sides.
        /// </summary>
        public static string GetDescription4DisrupttedType(ESPlus.FileTransceiver.FileTransDisrupttedType type, bool isSender)
        {
            if (type == ESPlus.FileTransceiver.FileTransDisrupttedType.InnerError)
            {
                if (isSender)
                {
                    return "发送发内部出现未知故障";
                }
                else
                {
                    return "接受方内部出现未知故障";
                }
            }
            else if (type == ESPlus.FileTransceiver.FileTransDisrupttedType.Timeout4FirstPackage)
            {
                return "接收方超时未接受到第一个数据包，因此发送方自动退出续传";
            }
            else if (type == ESPlus.FileTransceiver.FileTransDisrupttedType.DestOffline)
            {
                return "收发的一方离线";
            }
            else if (type == ESPlus.FileTransceiver.FileTransDisrupttedType.DestCancel)
            {
                if (isSender)
                {
                    return "接收方终止发送";
                }
                else
                {
                    return "发送方终止发送";
                }
            }
            else if (type == ESPlus.FileTransceiver.FileTransDisrupttedType.DestInnerError)
            {
                if (isSender)
                {
                    return "接收方由于接受文件出现未知异常而终止发送";
                }
                else
                {
                    return "发送方由于发送文件出现未知异常而终止发送";
                }
            }
            else if (type == ESPlus.FileTransceiver.FileTransDisrupttedType.RejectAccepting)
            {
                return "接收方拒绝接受文件";
            }
            else if (type == ESPlus.FileTransceiver.FileTransDisrupttedType.SelfOffline)
            {
                return "收发方自己离线";
            }
            else if (type == ESPlus.FileTransceiver.FileTransDisrupttedType.NetworkSpeedSlow)
            {
                return "收发双方的速度过慢，几乎不可用";
            }
            else if (type == ESPlus.FileTransceiver.FileTransDisrupttedType.SendThreadNotStarted)
            {
                return "发送超时：发送线程未启动";
            }
            else if (type == ESPlus.FileTransceiver.FileTransDisrupttedType.ActiveCancel)
            {
                if (isSender)
                {
                    return "用户主动取消发送";
                }
                else
                {
                    return "用户主动取消接收";
                }
            }
            else if (type == ESPlus.FileTransceiver.FileTransDisrupttedType.ReliableP2PChannelClosed)
            {
                return "打洞链路关闭";
            }

            // Any value not matched by the branches above falls back to its enum name from
            // ToString, so the result is never null. An undefined numeric value yields its number
            // as text.
            return type.ToString();
        }
    }
}
