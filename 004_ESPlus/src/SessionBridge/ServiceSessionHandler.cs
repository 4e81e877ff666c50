/*
 * Session handler built on ClusterServiceBase. Its setters store nothing, GetState builds a new
 * ChannelHandler on each call, and ProcessMessage returns null for any message.
 */
using System.Runtime.CompilerServices;
using ConnectionEvents;
using EventHandling;
using HostServices;
namespace SessionBridge
{
    internal class ServiceSessionHandler : ClusterServiceBase
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetLogger(ESBasic.Loggers.IAgileLogger a)
        {
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        public IChannelSelector GetState()
        {
            // A fresh instance per call, so two callers never share the same selector.
            return new ChannelHandler();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetState(IChannelSelector a)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetHandler(ISendTarget a)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Messages.Message ProcessMessage(Messages.Message a)
        {
            Messages.Message b = null;
            return b;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ServiceSessionHandler()
            : base()
        {
        }
    }
}
