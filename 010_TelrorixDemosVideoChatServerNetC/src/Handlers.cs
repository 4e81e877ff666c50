namespace Telrorix.Demos.VideoChat.Server.NetCore
{
    /// <summary>
    /// The signalling server handles no information addressed to itself; users' messages to each
    /// other are relayed by the engine. The library's empty handler does exactly that.
    /// </summary>
    class CustomizeHandler : ESPlus.Application.CustomizeInfo.EmptyCustomizeHandler
    {
    }

    /// <summary>
    /// Every user is let in, as the library's empty basic handler does.
    /// </summary>
    class BasicHandler : ESPlus.Application.Basic.Server.EmptyBasicHandler
    {
    }
}
