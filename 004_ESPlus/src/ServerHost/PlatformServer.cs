/*
 * Hosts the relay platform. The constructor opens a log, builds a cluster controller, and builds a
 * gateway on the given port that shares the controller and the logger. It then hooks the gateway's
 * data callback, which is re-raised as MessageTransfered. Each read of the two service properties
 * asks the gateway or the controller for an object, and Close stops the controller before shutting
 * the gateway.
 */
using System.Collections.Generic;
using ESBasic;
using ESPlatform.Core;
using ESBasic.Loggers;
using SelneVex;
using SelneVex.Server;
using ESPlatform.Platform;
namespace ServerHost
{
    internal class PlatformServer : ESPlatform.Platform.IPlatformServer
    {
        private ServerCluster.ServerClusterController clusterController;
        private ServerGateway.PlatformGateway gateway;
        private ESBasic.Loggers.FileAgileLogger logger;
        public event ESBasic.CbGeneric<string, string, int> MessageTransfered;
        public PlatformServer(int port, ESPlatform.Platform.ServerAssignedPolicy serverAssignedPolicy, List<SelneVex.DevicePair> dpList, ESPlatform.Platform.IServerTokenAssigner loginIDAssigner)
        {
            logger = new ESBasic.Loggers.FileAgileLogger("logForRelay.txt");
            // SpecifiedLogFileName is set through the class rather than an instance, so the
            // setting is shared class-wide and not tied to this logger.
            ESBasic.Loggers.FileAgileLogger.SpecifiedLogFileName = "ErrorLogForRelay.txt";
            // The controller must exist before the gateway, which takes it as a constructor
            // argument.
            clusterController = new ServerCluster.ServerClusterController(serverAssignedPolicy, logger, 5);
            gateway = new ServerGateway.PlatformGateway(port, clusterController, logger, loginIDAssigner, dpList);
            gateway.AddDataHandler(OnMessageTransfered);
        }
        private void OnMessageTransfered(string userID, string messageType, int messageLength)
        {
            // With no subscribers the callback is dropped silently.
            if (MessageTransfered != null)
            {
                MessageTransfered(userID, messageType, messageLength);
            }
        }
        public ESPlatform.Core.IPlatformCustomizeService PlatformCustomizeService
        {
            get
            {
                // A fresh call on every read; nothing here caches the result.
                return gateway.CreateInterceptedService();
            }
        }
        public ESPlatform.Core.IClusterControlService ClusterControlService
        {
            get
            {
                return clusterController.CreateProxy();
            }
        }
        public void Close()
        {
            clusterController.StopEngine();
            gateway.Shutdown();
        }
    }
}
