namespace GramProtocol
{
    /// <summary>
    /// Where a data gram stands in its message: the whole message, or its first, a middle or its last fragment.
    /// </summary>
    internal enum FragmentKind : byte
    {
        Whole,
        First,
        Middle,
        Last
    }
}
