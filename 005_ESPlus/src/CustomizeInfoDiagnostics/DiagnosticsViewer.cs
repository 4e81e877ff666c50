/*
 * Tracks the handling of custom information. AddRecord takes the next number from a shared counter
 * and keeps a new record under it in the uncommitted dictionary. The caller later passes that
 * number to CommitRecord, which calls Finisg on the record, drops it from that dictionary and
 * hands it to the statistics entry for its information type. The IDiagnosticsViewer methods return
 * the contents of both dictionaries.
 */
using System;
using System.Collections.Generic;
using ESPlus.Counter;
using System.Threading;
using ESBasic.ObjectManagement.Managers;
using System.Runtime.CompilerServices;
using ESPlus.Advanced;
using ESPlus.Rapid;
using ESPlus.Serialization;

namespace CustomizeInfoDiagnostics
{
    class DiagnosticsViewer : IDiagnosticsViewer
    {
        private SafeDictionary<Int32, InfoHandleRecordStatistics> statisticsDict = new SafeDictionary<Int32, InfoHandleRecordStatistics>();
        /// <summary>
        /// Holds the last ID handed out; it starts at 0, so the first record gets ID 1.
        /// </summary>
        private Int32 infoHandleRecordID = 0;
        private SafeDictionary<Int32, InfoHandleRecord> uncommittedRecords = new SafeDictionary<Int32, InfoHandleRecord>();

        /// <summary>
        /// 记录正在处理的自定义信息，返回一个ID
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Int32 AddRecord(Int32 informationType, InformationStyle informationStyle)
        {
            // Interlocked.Increment returns the new value atomically, so concurrent callers get
            // distinct IDs.
            Int32 myID = Interlocked.Increment(ref this.infoHandleRecordID);
            InfoHandleRecord record = new InfoHandleRecord(myID, informationType, informationStyle);
            this.uncommittedRecords.Add(myID, record);

            return myID;
        }

        /// <summary>
        /// 处理完成，从正在处理的列表中删除
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CommitRecord(Int32 infoHandleRecordID, bool handleSuccessed)
        {
            InfoHandleRecord record = this.uncommittedRecords.Get(infoHandleRecordID);
            record.Finisg();
            this.uncommittedRecords.Remove(infoHandleRecordID);

        //统计
            if (!this.statisticsDict.Contains(record.InformationType))
            {
                // Entries are keyed by information type alone, so the style stored is the one from
                // the first committed record of that type.
                this.statisticsDict.Add(record.InformationType, new InfoHandleRecordStatistics(record.InformationType, record.InformationStyle));
            }
            InfoHandleRecordStatistics statistics = this.statisticsDict.Get(record.InformationType);
            statistics.As(record, handleSuccessed);
        }

        #region IDiagnosticsViewer 成员

        /// <summary>
        /// 返回一个快照，显示正在处理的自定义信息状况
        /// </summary>       
        public List<InfoHandleRecord> GetUncommittedCustomizeInfos()
        {
            return this.uncommittedRecords.GetAll();
        }

        /// <summary>
        /// 返回一个快照，显示自定义信息的统计状况
        /// </summary>       
        public List<InfoHandleRecordStatistics> GetCustomizeInfoStatistics()
        {
            return this.statisticsDict.GetAll();
        }

        /// <summary>
        /// 返回一个快照，显示线程池的状况
        /// </summary>       
        public ThreadPoolInfo GetThreadPoolInfo()
        {
            // A new ThreadPoolInfo is built on each call, and nothing is cached here.
            return new ThreadPoolInfo();
        }

        #endregion
    }
}
