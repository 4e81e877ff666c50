/*
 * Logs each user connecting to and disconnecting from the media server. The constructor attaches
 * both handlers, and those subscriptions keep this object reachable after Program drops its local
 * reference.
 */
using OMCS.Server;

namespace Telrorix.Demos.VideoChat.Server.NetCore
{
    class OmcsManager
    {
        private IMultimediaServer multimediaServer;

        public OmcsManager(IMultimediaServer multimediaServer)
        {
            this.multimediaServer = multimediaServer;

            this.multimediaServer.UserConnected += MultimediaServer_UserConnected;
            this.multimediaServer.UserDisconnected += MultimediaServer_UserDisconnected;
        }

        private void MultimediaServer_UserDisconnected(string userID)
        {
            System.Console.WriteLine(userID + "断开OMCS连接！");
        }

        private void MultimediaServer_UserConnected(string userID)
        {
            System.Console.WriteLine(userID + "已连接OMCS！");
        }
    }
}
