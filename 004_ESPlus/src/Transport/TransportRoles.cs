namespace Transport
{
    /// <summary>
    /// The UDP channel host that TransportFactory.CreateDefaultBufferPool makes
    /// (App.Connection.DefaultBufferPool). Nothing calls a member of it through this type.
    /// </summary>
    internal interface IBufferPool
    {
    }

    /// <summary>
    /// What TransportFactory.CreateDefaultStreamFactory makes. Nothing calls a member of it.
    /// </summary>
    internal interface IStreamFactory
    {
    }

    internal class DefaultStreamFactory : IStreamFactory
    {
    }
}
