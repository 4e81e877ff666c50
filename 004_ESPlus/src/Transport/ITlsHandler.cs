namespace Transport
{
    internal interface ITlsHandler
    {
    }
}
