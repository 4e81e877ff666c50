// Stand-in for the outside library ESBasic, written from the project's callers.
// Namespaces that project files import with a using directive but take nothing from. A using
// directive needs its namespace to exist, so each one holds a small internal marker class.

namespace ESBasic.Logger
{
    internal static class NamespaceMarker
    {
    }
}

namespace ESBasic.Logs
{
    internal static class NamespaceMarker
    {
    }
}

namespace ESBasic.Threading
{
    internal static class NamespaceMarker
    {
    }
}

namespace ESBasic.Security
{
    internal static class NamespaceMarker
    {
    }
}

namespace ESBasic.Parallels
{
    internal static class NamespaceMarker
    {
    }
}

namespace ESBasic.NetUtil
{
    internal static class NamespaceMarker
    {
    }
}

namespace ESBasic.Network
{
    internal static class NamespaceMarker
    {
    }
}

namespace ESBasic.Network.Authorize
{
    internal static class NamespaceMarker
    {
    }
}

namespace ESBasic.Network.Messages
{
    internal static class NamespaceMarker
    {
    }
}

namespace ESBasic.Network.Natives
{
    internal static class NamespaceMarker
    {
    }
}

namespace ESBasic.Network.Tcp
{
    internal static class NamespaceMarker
    {
    }
}
