// The controls import these namespaces but take nothing visible from them. A using directive needs
// its namespace to exist, so each one holds a small internal marker class.

namespace SelneVex.Boost.NetworkDisk.ClientBridge
{
    internal static class NamespaceMarker
    {
    }
}

namespace SelneVex.Boost.NetWorkDisk
{
    internal static class NamespaceMarker
    {
    }
}

namespace SelneVex.Boost.NetworkDisk.Passive.WPF.Native
{
    internal static class NamespaceMarker
    {
    }
}

namespace SelneVex.MSide
{
    internal static class NamespaceMarker
    {
    }
}

namespace SelneVex.Boost.Data
{
    internal static class NamespaceMarker
    {
    }
}

namespace SelneVex.Boost.DataStructure
{
    internal static class NamespaceMarker
    {
    }
}

namespace SelneVex.Boost.BoostDataBase
{
    internal static class NamespaceMarker
    {
    }
}

namespace ESInterface
{
    internal static class NamespaceMarker
    {
    }
}

namespace buguniverse.Utility
{
    internal static class NamespaceMarker
    {
    }
}

namespace ESPlus.Application.ETMP.Passive
{
    internal static class NamespaceMarker
    {
    }
}
