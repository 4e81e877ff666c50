/*
 * Pairs a message header with one body and flattens them into bytes for sending. Each static
 * factory builds one body, then a header carrying a numeric kind code, the process-wide session
 * mark and the body length cast to ushort. The codes used are 0 for the text-and-endpoint body, 1
 * for the text-only body, 2 for the indexed buffer body, 4 for vacancy feedback, 5 for the empty
 * body, 6 for the sentinel body and 7 for the raw body. ToBytes reserves four bytes ahead of the
 * body for the header.
 */
using System;

/// <summary>
/// Package 在网上的传输包
/// </summary>
internal partial class Packet
{
    /// <summary>
    /// 使用随机数作为包发送的标识
    /// </summary>
    static byte sessionMark;

    /// <summary>
    /// 协议头
    /// </summary>
    MessageHeader header;
    /// <summary>
    /// 协议头
    /// </summary>
    public MessageHeader Header
    {
        get { return header; }
    }

    /// <summary>
    /// 包体
    /// </summary>
    MessageBody body;
    /// <summary>
    /// 包体
    /// </summary>
    public MessageBody Body
    {
        get { return body; }
    }


    /// <summary>
    /// 长度为4(协议头)+Body的总长度
    /// </summary>
    /// <returns></returns>
    public byte[] ToBytes()
    {
        // The array holds 4 header bytes plus the body's own length. For example, a body reporting
        // 32 bytes yields a 36-byte array, with the header in bytes 0 to 3 and the body in bytes 4
        // to 35.
        byte[] b = new byte[4 + body.BodyTotalLength];

        // The header is handed the whole array while the body writes from offset 4, so the header
        // must fit within the first four bytes.
        header.JtS97ekFZ2(b);
        body.ToStream(b, 4);

        return b;
    }

    /// <summary>
    /// index, buffer and kind go unchanged into the body. The header learns only the resulting body
    /// length, so the body is built first.
    /// </summary>
    public static Packet CreateWithBuffer(ulong index, ESBasic.DataBuffer buffer, PacketType.FragmentKind kind)
    {
        NakPacket nakBody = new NakPacket(index, buffer, kind);
        MessageHeader packetHeader = new MessageHeader(2, sessionMark, (ushort)nakBody.BodyTotalLength);
        return new Packet(packetHeader, nakBody);
    }

    /// <summary>
    /// 根据某个端点地址创建一个Syn包
    /// </summary>
    /// <param name="text"></param>
    /// <param name="endPoint"></param>
    /// <returns></returns>
    public static Packet CreateConnection(string text, System.Net.IPEndPoint endPoint)
    {
        DataPacket dataBody = new DataPacket(text, endPoint.Address.ToString(), endPoint.Port);
        // Only the endpoint's address string and port reach the body, not the endpoint object
        // itself.
        MessageHeader packetHeader = new MessageHeader(0, sessionMark, (ushort)dataBody.BodyTotalLength);
        return new Packet(packetHeader, dataBody);
    }

    /// <summary>
    /// 创建特殊的Syn包
    /// </summary>
    /// <param name="text"></param>
    /// <returns></returns>
    public static Packet CreateFromText(string text)
    {
        AckPacket ackBody = new AckPacket(text);
        MessageHeader packetHeader = new MessageHeader(1, sessionMark, (ushort)ackBody.BodyTotalLength);
        return new Packet(packetHeader, ackBody);
    }

    /// <summary>
    /// 创建反馈空位包
    /// </summary>
    /// <param name="startIndex"></param>
    /// <param name="endIndex"></param>
    /// <param name="vacancies"></param>
    /// <returns></returns>
    public static Packet CreateFeedback(ulong startIndex, ulong endIndex, ulong[] vacancies)
    {
        SelneVex.Engine.Udp.Reliable.FeedbackVacancyBody feedbackBody = new SelneVex.Engine.Udp.Reliable.FeedbackVacancyBody(startIndex, endIndex, vacancies);
        MessageHeader packetHeader = new MessageHeader(4, sessionMark, (ushort)feedbackBody.BodyTotalLength);
        return new Packet(packetHeader, feedbackBody);
    }

    /// <summary>
    /// 创建反馈心跳包
    /// </summary>
    /// <returns></returns>
    public static Packet CreateDefault()
    {
        EmptyBody emptyBody = new EmptyBody();
        MessageHeader packetHeader = new MessageHeader(5, sessionMark, (ushort)emptyBody.BodyTotalLength);
        return new Packet(packetHeader, emptyBody);
    }

    /// <summary>
    /// 创建反馈部分丢失包
    /// </summary>
    /// <returns></returns>
    public static Packet CreateSentinel()
    {
        SentinelBody sentinelBody = new SentinelBody();
        MessageHeader packetHeader = new MessageHeader(6, sessionMark, (ushort)sentinelBody.BodyTotalLength);
        return new Packet(packetHeader, sentinelBody);
    }

    /// <summary>
    /// 创建发送SendPiece包
    /// </summary>
    /// <param name="length"></param>
    /// <returns></returns>
    public static Packet CreateWithLength(ushort length)
    {
        RawBodyMessage rawBody = new RawBodyMessage(length);
        MessageHeader packetHeader = new MessageHeader(7, sessionMark, (ushort)rawBody.BodyTotalLength);
        return new Packet(packetHeader, rawBody);
    }

    /// <summary>
    /// Runs once before Packet is first used, so every packet built in this process carries the
    /// same session mark.
    /// </summary>
    static Packet()
    {
        Random random = new Random();
        // Next(1, 255) excludes its upper bound, so the mark ranges from 1 to 254 and is never 0
        // or 255.
        sessionMark = (byte)random.Next(1, 255);
    }
}
