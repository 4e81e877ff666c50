/*
 * Runs a blocking TcpClient.Connect on a background thread and waits at most the timeout, in
 * milliseconds, for it to finish. The worker reports through the connected and exception fields,
 * which ConnectWithTimeout reads after Join. On success it returns the same client and on a
 * connect error it rethrows that error; if neither happens within the timeout, it throws a
 * TimeoutException naming the host and port.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using EmbeddedTextCodec;

namespace TimedConnect
{
    internal class TimedTcpConnector
    {
        private string host;
        private int port;
        private int timeout;
        private TcpClient client;
        private bool connected;
        private Exception exception;

        public TcpClient ConnectWithTimeout()
        {
            connected = false;
            exception = null;

            Thread thread = new Thread(new ThreadStart(ConnectCore));
            // Being a background thread, it does not keep the process alive while a connect
            // attempt is still blocked.
            thread.IsBackground = true;
            thread.Start();
            thread.Join(timeout);

            bool succeeded = connected;
            if (succeeded)
            {
                thread.Interrupt();
                return client;
            }

            bool failed = exception != null;
            if (failed)
            {
                thread.Interrupt();
                throw exception;
            }

            thread.Interrupt();
            string message = string.Format(EmbeddedTextLoader.ReadEmbeddedString(14498), host, port);
            throw new TimeoutException(message);
        }

        private void ConnectCore()
        {
            try
            {
                client.Connect(host, port);
                connected = true;
            }
            catch (Exception ex)
            {
                exception = ex;
            }
        }
    }
}
