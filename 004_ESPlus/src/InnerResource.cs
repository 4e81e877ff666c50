/// <summary>
/// Reader of the library's inner resource strings by name. The resources are not part of this tree
/// and are not decoded here: every lookup answers a placeholder that names only the key.
/// </summary>
internal static class InnerResource
{
    public static string TheString(string key)
    {
        return "#" + key;
    }
}
