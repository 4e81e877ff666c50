/*
 * Message codec whose handlers do nothing: the logger, incoming messages and state changes are
 * ignored. CreateMessage returns a new DefaultChannelMessage, and Decode returns null for every
 * input.
 */
using ESBasic.Loggers;
using MessageModels;

namespace App.Sessions.Legacy
{
    class PrimarySessionHandler : MessageCodec
    {
        public void SetLogger(IAgileLogger logger)
        {
        }

        public ChannelMessage CreateMessage()
        {
            return new DefaultChannelMessage();
        }

        public void HandleMessage(ChannelMessage newMsg)
        {
        }

        public void HandleStateChange(ConnectionEventArgs args)
        {
        }

        public Message Decode(Message message)
        {
            return null;
        }
    }
}
