// Stand-in for the outside multimedia server OMCS (not available here): only the members 010 calls;
// listens on 0.0.0.0:port; each connection sends one UTF-8 line ending in '\n' holding its user ID.
// An ID that is empty, longer than GlobalUtil's maximum or refused by the verifier closes the connection
// with no event (and a console line when the security log is on). An accepted ID raises UserConnected,
// and UserDisconnected when the connection closes. Nothing else (no media relay) is done.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace OMCS.Server
{
    internal class MultimediaServer : IMultimediaServer
    {
        private readonly int port;
        private readonly DefaultUserVerifier userVerifier;
        private readonly OMCSConfiguration configuration;
        private readonly bool securityLogEnabled;
        private TcpListener listener;

        public event Action<string> UserConnected;
        public event Action<string> UserDisconnected;

        public MultimediaServer(int port, DefaultUserVerifier userVerifier, OMCSConfiguration configuration, bool securityLogEnabled)
        {
            this.port = port;
            this.userVerifier = userVerifier ?? new DefaultUserVerifier();
            this.configuration = configuration;
            this.securityLogEnabled = securityLogEnabled;
        }

        public void Start()
        {
            this.listener = new TcpListener(IPAddress.Any, this.port);
            this.listener.Start();
            // A foreground thread: the listening server keeps its process alive.
            new Thread(this.AcceptLoop).Start();
        }

        private void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = this.listener.AcceptTcpClient();
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (SocketException)
                {
                    continue;
                }

                _ = Task.Run(() => this.Serve(client));
            }
        }

        private async Task Serve(TcpClient client)
        {
            using (client)
            {
                string remote = client.Client.RemoteEndPoint?.ToString();
                try
                {
                    NetworkStream stream = client.GetStream();
                    string userID = await this.ReadUserID(stream).ConfigureAwait(false);
                    if (userID == null)
                    {
                        this.LogRefused(remote, "no user ID line, or the ID is too long");
                        return;
                    }

                    if (userID.Length == 0 || userID.Length > GlobalUtil.MaxLengthOfUserID)
                    {
                        this.LogRefused(remote, "user ID empty or longer than " + GlobalUtil.MaxLengthOfUserID);
                        return;
                    }

                    if (!this.userVerifier.VerifyUser(userID))
                    {
                        this.LogRefused(remote, "user " + userID + " refused by the verifier");
                        return;
                    }

                    this.UserConnected?.Invoke(userID);
                    try
                    {
                        byte[] buffer = new byte[4096];
                        while (await stream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false) > 0)
                        {
                        }
                    }
                    catch (IOException)
                    {
                    }
                    catch (ObjectDisposedException)
                    {
                    }

                    this.UserDisconnected?.Invoke(userID);
                }
                catch (IOException)
                {
                }
                catch (SocketException)
                {
                }
            }
        }

        /// <summary>
        /// Reads bytes up to the first '\n' and decodes them as UTF-8 (a trailing '\r' is dropped).
        /// Returns null when the connection closes first or the line grows past what the maximum ID
        /// length can take.
        /// </summary>
        private async Task<string> ReadUserID(NetworkStream stream)
        {
            int maxBytes = GlobalUtil.MaxLengthOfUserID * 4 + 1;
            List<byte> line = new List<byte>();
            byte[] one = new byte[1];
            while (true)
            {
                int read = await stream.ReadAsync(one, 0, 1).ConfigureAwait(false);
                if (read == 0)
                {
                    return null;
                }

                if (one[0] == (byte)'\n')
                {
                    break;
                }

                line.Add(one[0]);
                if (line.Count > maxBytes)
                {
                    return null;
                }
            }

            if (line.Count > 0 && line[line.Count - 1] == (byte)'\r')
            {
                line.RemoveAt(line.Count - 1);
            }

            return Encoding.UTF8.GetString(line.ToArray());
        }

        private void LogRefused(string remote, string reason)
        {
            if (this.securityLogEnabled)
            {
                Console.WriteLine("OMCS: refused connection from " + remote + ": " + reason);
            }
        }
    }
}
