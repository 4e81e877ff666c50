namespace Protocol.Framing
{
    /// <summary>
    /// Where a data packet's body sits in the buffer it was split from.
    /// </summary>
    internal enum FragmentMode
    {
        Whole = 0,
        First,
        Middle,
        Last
    }
}
