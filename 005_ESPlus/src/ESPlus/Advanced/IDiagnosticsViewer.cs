/*
 * Enums that classify information and customize-info handling, plus a read-only interface that
 * returns customize-info statistics, uncommitted records and thread-pool state.
 */
namespace ESPlus.Advanced
{
    using ESBasic;
    using System.Collections.Generic;

    public enum InformationStyle { Common, Query, DirectByRapidEngine, LoginOrQueryBeforeLogin, GetGroupmates, GetGroupMembers, GetFriendsList }

    public enum CustomizeInfoHandleMode { IocpDirectly, TaskQueue }

    public interface IDiagnosticsViewer
    {
        List<InfoHandleRecordStatistics> GetCustomizeInfoStatistics();
        List<InfoHandleRecord> GetUncommittedCustomizeInfos();

        ThreadPoolInfo GetThreadPoolInfo();
    }
}
