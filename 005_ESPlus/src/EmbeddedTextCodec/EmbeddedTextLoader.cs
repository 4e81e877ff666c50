namespace EmbeddedTextCodec
{
    /// <summary>
    /// Reader of the embedded hidden texts. They are not part of this tree and are not decoded
    /// here: every lookup answers a placeholder that names only the key.
    /// </summary>
    internal static class EmbeddedTextLoader
    {
        public static string ReadEmbeddedString(int key)
        {
            return "#" + key;
        }
    }
}
