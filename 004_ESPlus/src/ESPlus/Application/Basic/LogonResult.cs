/*
 * Logon outcomes; Succeed is 0 and the rest count up implicitly.
 */
namespace ESPlus.Application.Basic
{
    public enum LogonResult { Succeed, Failed, HadLoggedOn, VersionMismatched, ClientTypeMismatched }        
}
