/*
 * On a repeated logon, either ignore the new one or replace the old one.
 */
namespace SelneVex.Server.UserManagement
{
    public enum RelogonMode { IgnoreNew, ReplaceOld }
}
