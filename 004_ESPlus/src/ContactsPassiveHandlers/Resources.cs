namespace ContactsPassiveHandlers
{
    /// <summary>
    /// The texts the contacts outter reports with.
    /// </summary>
    internal static class Resources
    {
        public const string ConnectionClosed = "The connection to the server is closed.";
    }
}
