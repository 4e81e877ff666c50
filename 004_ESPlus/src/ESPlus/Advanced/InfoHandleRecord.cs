using System;

namespace ESPlus.Advanced
{
    /// <summary>
    /// One handling of a customize information, from its start until Dispose marks it finished.
    /// </summary>
    public class InfoHandleRecord
    {
        private DateTime timeFinished;

        public InfoHandleRecord(int id, int informationType, InformationStyle informationStyle)
        {
            this.ID = id;
            this.InformationType = informationType;
            this.InformationStyle = informationStyle;
            this.TimeStarted = DateTime.Now;
        }

        public int ID { get; private set; }
        public int InformationType { get; private set; }
        public InformationStyle InformationStyle { get; private set; }
        public DateTime TimeStarted { get; private set; }

        /// <summary>
        /// How long the handling took; while it runs, how long it has run so far.
        /// </summary>
        public double SpanInMSecs
        {
            get { return ((this.timeFinished == default(DateTime) ? DateTime.Now : this.timeFinished) - this.TimeStarted).TotalMilliseconds; }
        }

        /// <summary>
        /// Marks the handling finished.
        /// </summary>
        public void Dispose()
        {
            this.timeFinished = DateTime.Now;
        }
    }

    /// <summary>
    /// The finished handlings of one information type.
    /// </summary>
    public class InfoHandleRecordStatistics
    {
        private readonly object locker = new object();
        private int handledCount;
        private int errorCount;
        private double totalSpanInMSecs;

        public InfoHandleRecordStatistics(int informationType, InformationStyle informationStyle)
        {
            this.InformationType = informationType;
            this.InformationStyle = informationStyle;
        }

        public int InformationType { get; private set; }
        public InformationStyle InformationStyle { get; private set; }

        public int HandledCount
        {
            get { return this.handledCount; }
        }

        public int ErrorCount
        {
            get { return this.errorCount; }
        }

        public double TotalSpanInMSecs
        {
            get { return this.totalSpanInMSecs; }
        }

        /// <summary>
        /// Counts a finished handling. Handlings of one type may finish on several threads at once.
        /// </summary>
        public void OnCallFinished(InfoHandleRecord record, bool hasError)
        {
            lock (this.locker)
            {
                this.handledCount++;
                if (hasError)
                {
                    this.errorCount++;
                }
                this.totalSpanInMSecs += record.SpanInMSecs;
            }
        }
    }
}
