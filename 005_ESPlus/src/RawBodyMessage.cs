using System;

/// <summary>
/// 发送分片包
/// </summary>
partial class RawBodyMessage : MessageBody
{
    /// <summary>
    /// 包体字节数组
    /// </summary>
    byte[] payload;

    /// <summary>
    /// 包体字节数组
    /// </summary>
    public byte[] GetPayload()
    {
        return payload;
    }

    public int BodyTotalLength
    {
        // The body has no prefix of its own; its size is the payload size.
        get { return payload.Length; }
    }

    /// <summary>
    /// 将协议包转换成流
    /// </summary>
    /// <param name="p_bodyStreamArray"></param>
    /// <param name="p_bodyStartIndex"></param>
    public void ToStream(byte[] p_bodyStreamArray, int p_bodyStartIndex)
    {
        // Caller must size the target so that start index plus payload length fits.
        Buffer.BlockCopy(payload, 0, p_bodyStreamArray, p_bodyStartIndex, payload.Length);
    }



    /// <summary>
    /// 将流转换成协议包
    /// </summary>
    /// <param name="p_bodyDataSource"></param>
    /// <param name="p_bodyStartIndex"></param>
    /// <param name="p_bodyLength"></param>
    /// <returns></returns>
    public static RawBodyMessage ReadFrom(byte[] p_bodyDataSource, int p_bodyStartIndex, int p_bodyLength)
    {
        // Length is taken from p_bodyLength and the body bytes are copied into the payload.
        RawBodyMessage message = new RawBodyMessage((ushort)0);
        message.payload = new byte[p_bodyLength];
        Buffer.BlockCopy(p_bodyDataSource, p_bodyStartIndex, message.payload, 0, p_bodyLength);
        return message;
    }
}
