/*
 * Transport protocol selector, either TCP or UDP.
 */
namespace SelneVex.Core
{
    public enum ProtocolType
    {
        TCP, UDP
    }
}
