using ESBasic;
using ESPlus.Application.Basic.Server;
using ESPlus.Application.Contacts.Server;
using ESPlus.Application.CustomizeInfo;
using ESPlus.Application.CustomizeInfo.Server;
using ESPlus.Application.FileTransfering.Server;
using SelneVex;
using SelneVex.Server.UserManagement;

namespace ESPlus.Rapid
{
    /// <summary>
    /// The server engine as a program drives it: set it up, start it on a port with the handlers,
    /// then reach the users, the contacts, the customize and file controllers through it.
    /// </summary>
    public interface IRapidServerEngine : IRapidEngine
    {
        /// <summary>
        /// userID, clientType, informationType, info, tag: information a client sent through the
        /// engine's SendMessage.
        /// </summary>
        event CbGeneric<string, ClientType, int, byte[], string> MessageReceived;

        /// <summary>
        /// Set it before Initialize.
        /// </summary>
        IContactsManager ContactsManager { get; set; }

        IUserManager UserManager { get; }
        IBasicController BasicController { get; }
        ICustomizeController CustomizeController { get; }
        IContactsController ContactsController { get; }
        IFileController FileController { get; }
        int Port { get; }

        void Initialize(int port, ICustomizeHandler customizeHandler);
        void Initialize(int port, ICustomizeHandler customizeHandler, IBasicHandler basicHandler);
        void Close();
    }
}
