global using MessageSourceAdapter = Messaging.Routing.ProcessorResolver;

using System;
using ConnectionEvents;
using ESBasic.Loggers;
using EventHandling;
using HostServices;
using Messages;

namespace Sinks
{
    /// <summary>
    /// Finds the controller that handles a message type.
    /// </summary>
    internal interface ProgressSourceFactory
    {
        ControllerBase GetProcessor(int messageType);
    }

    /// <summary>
    /// Hands a message to the controller of its type; a type no controller takes is dropped.
    /// </summary>
    internal class SendTargetAdapter : ISendTarget
    {
        private readonly ProgressSourceFactory source;
        private ItemLookup.SendTargetBase owner;

        public SendTargetAdapter(ProgressSourceFactory source)
        {
            this.source = source;
        }

        public void SetOwner(ItemLookup.SendTargetBase value)
        {
            this.owner = value;
        }

        public Message ProcessMessage(Message message)
        {
            ControllerBase controller = this.source.GetProcessor(message.GetHeader().GetPriority());
            return controller == null ? null : controller.ProcessMessage(message);
        }
    }

    /// <summary>
    /// The session handler the transport gives every message to. A controller that fails is
    /// logged, and the connection goes on.
    /// </summary>
    internal class RoomConnector : ClusterServiceBase
    {
        private ISendTarget target;
        private IChannelSelector channelHandler;
        private IAgileLogger logger = new EmptyAgileLogger();
        private readonly bool serverSide;

        public RoomConnector(ISendTarget target, IChannelSelector channelHandler, bool serverSide)
        {
            this.target = target;
            this.channelHandler = channelHandler;
            this.serverSide = serverSide;
        }

        public void SetLogger(IAgileLogger value)
        {
            this.logger = value;
        }

        public IChannelSelector GetState()
        {
            return this.channelHandler;
        }

        public void SetState(IChannelSelector state)
        {
            this.channelHandler = state;
        }

        public void SetHandler(ISendTarget handler)
        {
            this.target = handler;
        }

        public Message ProcessMessage(Message message)
        {
            try
            {
                return this.target.ProcessMessage(message);
            }
            catch (Exception ex)
            {
                this.logger.Log(ex, "RoomConnector.ProcessMessage", ErrorLevel.Standard);
                return null;
            }
        }
    }
}

namespace ConnectionEvents
{
    /// <summary>
    /// The channel state shared by the session handler and the sender.
    /// </summary>
    internal class ChannelHandler : IChannelSelector
    {
    }
}
