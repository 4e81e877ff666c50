using ClientMessaging;
using ESBasic.Loggers;
using Monitoring;

namespace RapidClient
{
    /// <summary>
    /// The client's security log: one timestamped line for each break of the connection to the
    /// server, each start of its rebuilding, and each push-out or kick-out by the server.
    /// </summary>
    internal class SessionController
    {
        private ConnectionStatusReporter connection;
        private BasicOutterClient basicOutter;
        private IAgileLogger logger;

        public SessionController(ConnectionStatusReporter connection, BasicOutterClient basicOutter, IAgileLogger logger)
        {
            this.connection = connection;
            this.basicOutter = basicOutter;
            this.logger = logger;
        }

        /// <summary>
        /// Each call adds another set of handlers, so calling twice logs every event twice.
        /// </summary>
        public void Start()
        {
            this.connection.ConnectionInterrupted += this.OnConnectionInterrupted;
            this.connection.ConnectionRebuildStart += this.OnConnectionRebuildStart;
            this.basicOutter.BeingPushedOut += this.OnBeingPushedOut;
            this.basicOutter.BeingKickedOut += this.OnBeingKickedOut;
        }

        private void OnConnectionInterrupted()
        {
            this.logger.LogWithTime("Connection to the server interrupted.");
        }

        private void OnConnectionRebuildStart()
        {
            this.logger.LogWithTime("Rebuilding the connection to the server.");
        }

        private void OnBeingPushedOut()
        {
            this.logger.LogWithTime("Pushed out by a logon of the same user on another connection.");
        }

        private void OnBeingKickedOut()
        {
            this.logger.LogWithTime("Kicked out by the server.");
        }
    }
}
