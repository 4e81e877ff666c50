/*
 * Tracks the progress of one operation. Callers invoke OnStart, OnProgress, OnComplete or
 * OnDisrupted. Each method first sets ProgressState and then raises the matching event, passing
 * this instance, so handlers read the new state. The events run on the caller's thread, and the
 * class does not enforce any order between the calls.
 */
using System;

namespace SelneVex
{
    public class ProgressObserverable : IProgressObserverable, IProgressObserver
    {
        #region "事件"

        public event Action<IProgressObserverable>                Started;

        public event Action<IProgressObserverable>                Completed;

        public event Action<IProgressObserverable>                Disrupted;

        public event Action<IProgressObserverable, ulong, ulong> Progressed;

        #endregion


        /// <summary>
        /// 进度状态
        /// </summary>
        public ProgressState ProgressState { get; private set; }

        /// <summary>
        /// 传输总量
        /// </summary>
        public ulong Total { get; private set; }

        /// <summary>
        /// 已完成量
        /// </summary>
        public ulong Done { get; private set; }

        /// <summary>
        /// This class never reads or writes ID or Tag. They are left for callers to use.
        /// </summary>
        public string ID { get; set; }

        public object Tag { get; set; }

        #region "方法"


        public void OnStart()
        {
            this.ProgressState = ProgressState.Progressing;
            Started?.Invoke(this);
        }

        public void OnComplete()
        {
            this.ProgressState = ProgressState.Completed;
            // When no handler is attached, the state still changes but no event is raised.
            if (this.Completed != null)
            {
                this.Completed(this);
            }
        }

        public void OnDisrupted()
        {
            this.ProgressState = ProgressState.Disrupted;
            if (this.Disrupted != null)
            {
                this.Disrupted(this);
            }
        }

        /// <summary>
        /// The values are stored exactly as given, with no check that done is at most total. For
        /// example, OnProgress(100, 40) sets Total to 100 and Done to 40 and passes both to
        /// Progressed.
        /// </summary>
        public void OnProgress(ulong total, ulong done)
        {
            // This sets the state back to Progressing even after OnComplete or OnDisrupted.
            this.ProgressState = ProgressState.Progressing;
            this.Total = total;
            this.Done = done;
            if (this.Progressed != null)
            {
                this.Progressed(this, total, done);
            }
        }

        #endregion


    }
}
