using System.Collections.Generic;

namespace Transport
{
    /// <summary>
    /// The server tokens of this server that clients hold. A token that is notified is revoked.
    /// </summary>
    internal class ServerTokenManager : INotifier
    {
        private readonly List<string> tokens = new List<string>();
        private bool enabled;

        public bool IsEnabled()
        {
            return this.enabled;
        }

        public void SetEnabled(bool value)
        {
            this.enabled = value;
        }

        public List<string> GetServerTokens()
        {
            lock (this.tokens)
            {
                return new List<string>(this.tokens);
            }
        }

        public void Notify(string path)
        {
            lock (this.tokens)
            {
                this.tokens.Remove(path);
            }
        }
    }
}
