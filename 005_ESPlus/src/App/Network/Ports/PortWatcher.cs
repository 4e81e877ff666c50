/*
 * Wraps an asynchronous message queue and initializes it from the given callback and port at
 * construction.
 */
namespace  App.Network.Ports
{
    class PortWatcher : QueueDispatch.AsyncQueue<MessageModels.Message>
    {
        public PortWatcher(ESBasic.CbGeneric<MessageModels.Message> callback, int port)
        {
            this.Initialize(100, callback, port);
        }        
    }
}
