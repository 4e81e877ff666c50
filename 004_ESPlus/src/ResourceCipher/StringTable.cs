namespace ResourceCipher
{
    /// <summary>
    /// Reader of the library's hidden string table. The table is not part of this tree and is not
    /// decoded here: every lookup answers a placeholder that names only the key.
    /// </summary>
    internal static class StringTable
    {
        public static string GetString(int key)
        {
            return "#" + key;
        }

        public static string Get(int key)
        {
            return GetString(key);
        }

        public static string nyHasm2uXY(int key)
        {
            return GetString(key);
        }

        public static string dIWMYTDhvq(int key)
        {
            return GetString(key);
        }
    }
}
