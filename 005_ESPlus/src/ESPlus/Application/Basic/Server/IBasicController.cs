/*
 * Server-side control contract whose one operation kicks out a user by ID.
 */
namespace ESPlus.Application.Basic.Server
{
    using ESBasic.Network.Authorize;
    using SelneVex;

    public interface IBasicController
    {
        void KickOut(string targetUserID);
    }
}
