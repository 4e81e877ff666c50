/*
 * Tracks message-handling calls while they run and folds finished ones into statistics for each
 * information type. BeginRecord gives each call a new ID and keeps its record in the pool of open
 * calls. EndRecord must later be called with that same ID. It disposes the record, removes it from
 * the pool, and adds it to its type's statistics entry, creating that entry the first time the
 * type appears. The getters return the open records, the statistics, and a thread pool snapshot.
 */
using ESPlus.Advanced;
using ESBasic.ObjectManagement.Managers;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace DiagnosticsTracking
{
    /// <summary>
    /// 线程诊断器，统计正在运行中的该类型的信息数量。
    /// </summary>
    internal class InfoHandleTracker : IDiagnosticsViewer
    {
        private SafeDictionary<int, InfoHandleRecordStatistics> statistics = new SafeDictionary<int, InfoHandleRecordStatistics>();
        private int infoID = 0;
        private SafeDictionary<int, InfoHandleRecord> pool = new SafeDictionary<int, InfoHandleRecord>();
    
        [MethodImpl(MethodImplOptions.NoInlining)] public int BeginRecord(int informationType,InformationStyle  informationStyle)
        {               
            // The local variable hides the field of the same name. Interlocked.Increment gives
            // concurrent callers distinct IDs, and the first ID is 1.
            int infoID = System.Threading.Interlocked.Increment(ref this.infoID);
            InfoHandleRecord record = new InfoHandleRecord(infoID,informationType, informationStyle);

            this.pool.Add(infoID, record);
            return infoID;
        }

        [MethodImpl(MethodImplOptions.NoInlining)] public void EndRecord(int infoID, bool hasError)
        {
            InfoHandleRecord record = this.pool.Get(infoID);
            record.Dispose();
            this.pool.Remove(infoID);                

            // A statistics entry is created lazily and keeps the style of the first record ended
            // for its type.
            if (!this.statistics.Contains(record.InformationType))
            {
                this.statistics.Add(record.InformationType, new InfoHandleRecordStatistics(record.InformationType, record.InformationStyle));                    
            }

            InfoHandleRecordStatistics crt = this.statistics.Get(record.InformationType);
            crt.OnCallFinished(record, hasError);
        }

        [MethodImpl(MethodImplOptions.NoInlining)] public List<InfoHandleRecord> GetUncommittedCustomizeInfos()
        {
            // These records have begun but not yet reached EndRecord.
            return this.pool.GetAll();
        }

        [MethodImpl(MethodImplOptions.NoInlining)] public List<InfoHandleRecordStatistics> GetCustomizeInfoStatistics()
        {
            return this.statistics.GetAll();
        }

        [MethodImpl(MethodImplOptions.NoInlining)] public ThreadPoolInfo GetThreadPoolInfo()
        {
            // A new instance is built on every call.
            return new ESPlus.Advanced.ThreadPoolInfo();
        }
    }
}
