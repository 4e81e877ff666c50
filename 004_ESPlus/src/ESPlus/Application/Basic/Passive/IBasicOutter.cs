using System.Net;
using ESBasic;

namespace ESPlus.Application.Basic.Passive
{
    /// <summary>
    /// The client's basic calls to the server, reached through IRapidPassiveEngine.BasicOutter.
    /// </summary>
    public interface IBasicOutter
    {
        /// <summary>
        /// The same user logged on again elsewhere and this connection was pushed out.
        /// </summary>
        event CbGeneric BeingPushedOut;
        /// <summary>
        /// The server kicked this user out.
        /// </summary>
        event CbGeneric BeingKickedOut;

        /// <summary>
        /// This client's address as the server sees it.
        /// </summary>
        IPEndPoint GetMyIPE();
    }
}
