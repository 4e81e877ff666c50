/*
 * Does nothing on ClusterServiceBase: every setter ignores its argument, GetState builds a fresh
 * ChannelHandler on each call, and ProcessMessage returns no message.
 */
using ESBasic.Loggers;
using HostServices;
using ConnectionEvents;
using EventHandling;
using Messages;

namespace ChannelStubs
{
    internal class NullSessionHandler : ClusterServiceBase
    {
        public void SetLogger(IAgileLogger logger)
        {
        }

        public IChannelSelector GetState()
        {
            return new ChannelHandler();
        }

        public void SetState(IChannelSelector state)
        {
        }

        public void SetHandler(ISendTarget handler)
        {
        }

        public OutObjectMessage ProcessMessage(OutObjectMessage message)
        {
            // Any message, null included, yields null.
            return null;
        }
    }
}
