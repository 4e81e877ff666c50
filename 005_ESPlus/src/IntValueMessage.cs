/// <summary>
/// 发送片索引(等同于累计确认号，用发送片的收发计数来体现)
/// </summary>
class IntValueMessage : MessageBody
{
    /// <summary>
    /// Holds the single Int32 that is the whole body; the constructor is the only place it is set.
    /// </summary>
    int value;

    /// <summary>
    /// 索引
    /// </summary>
    public int GetValue()
    {
        return value;
    }

    /// <summary>
    /// The body is always exactly the 4 bytes of one Int32, whatever value it holds.
    /// </summary>
    public int BodyTotalLength
    {
        get { return 4; }
    }

    public void ToStream(byte[] bodyStreamArray, int bodyStartIndex)
    {
        // GetBytes gives 4 bytes in the platform byte order, which ToInt32 in ReadFrom reads back
        // in the same order.
        byte[] bytesArray = System.BitConverter.GetBytes(value);

        System.Buffer.BlockCopy(bytesArray, 0, bodyStreamArray, bodyStartIndex, 4);
    }

    public static IntValueMessage ReadFrom(byte[] bodyDataSource, int bodyStartIndex, int bodyLength)
    {
        // bodyLength is not consulted: exactly 4 bytes are read from bodyStartIndex.
        int sn = System.BitConverter.ToInt32(bodyDataSource, bodyStartIndex);
        return new IntValueMessage(sn);
    }

    public IntValueMessage(int p_sn)
    {
        value = p_sn;
    }
}
