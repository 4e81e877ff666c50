using System.Net.Sockets;

using SelneVex.Engine.ContractStyle.Text;

namespace DelimitedReading
{
    /// <summary>
    /// What a DelimitedReceiver reads from: the stream, the size of its buffer (the largest message) and
    /// the text contract with its start and end tokens.
    /// </summary>
    internal class ReceiveSource
    {
        private NetworkStream stream;
        private int bufferSize;
        private string startToken;
        private string endToken;
        private ITextContractHelper contractHelper;

        public ReceiveSource(NetworkStream stream, int bufferSize, string startToken, string endToken, ITextContractHelper contractHelper)
        {
            this.stream = stream;
            this.bufferSize = bufferSize;
            this.startToken = startToken;
            this.endToken = endToken;
            this.contractHelper = contractHelper;
        }

        public NetworkStream GetStream()
        {
            return this.stream;
        }

        public int GetBufferSize()
        {
            return this.bufferSize;
        }

        public string GetStartToken()
        {
            return this.startToken;
        }

        public string GetEndToken()
        {
            return this.endToken;
        }

        public ITextContractHelper GetContractHelper()
        {
            return this.contractHelper;
        }
    }
}
