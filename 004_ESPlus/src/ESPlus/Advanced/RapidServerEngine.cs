/*
 * Enums for how customized information is handled and classified, plus a viewer reporting handling
 * statistics, uncommitted records and thread-pool state.
 */
using System.Collections.Generic;

namespace ESPlus.Advanced
{
    public enum CustomizeInfoHandleMode { IocpDirectly, TaskQueue }

    public enum InformationStyle { Common, Query, DirectByRapidEngine, LoginOrQueryBeforeLogin, GetGroupmates, GetGroupMembers, GetFriendsList }

    public interface IDiagnosticsViewer
    {
        List<InfoHandleRecordStatistics> GetCustomizeInfoStatistics();
        List<InfoHandleRecord> GetUncommittedCustomizeInfos();
        ThreadPoolInfo GetThreadPoolInfo();
    }
}
