using System.Threading;

namespace ESPlus.Advanced
{
    /// <summary>
    /// A snapshot of the process thread pool, taken when it is made.
    /// </summary>
    public class ThreadPoolInfo
    {
        private int maxWorkerThreads;
        private int maxCompletionPortThreads;
        private int availableWorkerThreads;
        private int availableCompletionPortThreads;

        public ThreadPoolInfo()
        {
            ThreadPool.GetMaxThreads(out this.maxWorkerThreads, out this.maxCompletionPortThreads);
            ThreadPool.GetAvailableThreads(out this.availableWorkerThreads, out this.availableCompletionPortThreads);
        }

        public int MaxWorkerThreads
        {
            get { return this.maxWorkerThreads; }
        }

        public int MaxCompletionPortThreads
        {
            get { return this.maxCompletionPortThreads; }
        }

        public int AvailableWorkerThreads
        {
            get { return this.availableWorkerThreads; }
        }

        public int AvailableCompletionPortThreads
        {
            get { return this.availableCompletionPortThreads; }
        }
    }
}
