namespace Server.Registry
{
    /// <summary>
    /// A cluster node's link to the platform's registry of servers and their users. The server
    /// engine takes it as the cluster's user manager and as the source of users' cluster groups.
    /// </summary>
    internal interface IServerRegistry
    {
    }
}
