namespace ResourceLookup
{
    /// <summary>
    /// Reader of hidden resource strings. The resources are not part of this tree and are not
    /// decoded here: every lookup answers a placeholder that names only the key.
    /// </summary>
    internal static class ResourceStrings
    {
        public static string aaWCPlSFLl(int key)
        {
            return "#" + key;
        }
    }
}
