/// <summary>
/// A packet body of the reliable UDP session: it knows its length and writes itself into a buffer.
/// </summary>
internal interface BaseMessage
{
    int BodyTotalLength { get; }

    void ToStream(byte[] buffer, int offset);
}
