namespace Routing
{
    /// <summary>
    /// The contract of a message that carries nothing but its header: acks, pings, requests
    /// without arguments. It is always sent as null, so such a message has an empty body.
    /// </summary>
    public class InviteRequestContract
    {
    }
}
