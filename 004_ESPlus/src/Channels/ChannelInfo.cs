global using ChannelInfo = Channels.ChannelInfo;

namespace Channels
{
    /// <summary>
    /// The kind of channel a transport speaks: binary frames over TCP, or text frames.
    /// </summary>
    internal enum ChannelInfo
    {
        Tcp,
        Text
    }
}

namespace SerializationBase
{
    /// <summary>
    /// Marks the objects that build the messages a channel sends.
    /// </summary>
    internal interface IRequestSender
    {
    }
}

namespace Messaging.Abstractions
{
    /// <summary>
    /// Marks the objects that number and address the requests they build.
    /// </summary>
    internal interface IRequestSender
    {
    }
}
