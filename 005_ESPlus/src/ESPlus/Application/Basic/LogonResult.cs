/*
 * Possible outcomes of a logon attempt, one enum value each.
 */
namespace ESPlus.Application.Basic
{
    public enum LogonResult
    {
        Succeed, Failed, HadLoggedOn, VersionMismatched
    }
}
