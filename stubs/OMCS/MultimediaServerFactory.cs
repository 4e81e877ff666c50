// Stand-in for the outside multimedia server OMCS (not available here): only the members 010 calls;
// creates the server and starts it listening on the given port.
namespace OMCS.Server
{
    public static class MultimediaServerFactory
    {
        public static IMultimediaServer CreateMultimediaServer(int port, DefaultUserVerifier userVerifier, OMCSConfiguration configuration, bool securityLogEnabled)
        {
            MultimediaServer server = new MultimediaServer(port, userVerifier, configuration, securityLogEnabled);
            server.Start();
            return server;
        }
    }
}
