/*
 * Checks whether a message type applies, and maps a message to a message.
 */
namespace Sinks
{
    internal interface ControllerBase
    {
        bool CanProcess(int messageType);
        Messages.Message ProcessMessage(Messages.Message message);
    }
}
