/*
 * Handlers for customized information from a user: HandleInformation returns nothing, HandleQuery
 * returns reply bytes, and the integrated variant also reports through CanHandle which information
 * types it takes.
 */
using SelneVex.Core;
using SelneVex.Engine.Tcp.Server;
using SelneVex.Engine.Tcp.Passive;
using SelneVex;

namespace ESPlus.Application.CustomizeInfo
{
    public interface ICustomizeHandler
    {
        void HandleInformation(string sourceUserID, ClientType clientType, int informationType, byte[] info);
        byte[] HandleQuery(string sourceUserID, ClientType clientType, int informationType, byte[] info);
    }

    public interface IIntegratedCustomizeHandler : ICustomizeHandler
    {
        bool CanHandle(int informationType);
    }
}
