/*
 * Queues messages on a WorkerEngine that this instance registers itself with as the processer, so
 * queued work comes back through Process and is passed to the delegate supplied at construction.
 */
using ESBasic;
using ESBasic.Threading.Engines;

namespace WorkDispatch
{
    internal class WorkDispatcher : ESBasic.Threading.Engines.IWorkProcesser<Messages.Message>
    {
        private ESBasic.Threading.Engines.WorkerEngine<Messages.Message> workerEngine;
        private ESBasic.CbGeneric<Messages.Message> processHandler;

        public WorkDispatcher(int workThreadCount, CbGeneric<Messages.Message> process)
        {
            this.workerEngine = new WorkerEngine<Messages.Message>();
            this.processHandler = process;
            this.workerEngine.WorkerThreadCount = workThreadCount;
            // The engine is given its thread count and this processer before Initialize and Start
            // are called.
            this.workerEngine.WorkProcesser = this;
            this.workerEngine.Initialize(100000);
            this.workerEngine.Start();
        }

        public void Process(Messages.Message task)
        {
            // With more than one worker thread configured, this delegate may run on several
            // threads at once.
            this.processHandler(task);
        }

        public void Enqueue(Messages.Message task)
        {
            // Only queues the message; the handler runs later through Process.
            this.workerEngine.AddWork(task);
        }

        public void GetWorkCounts(out int workingCount, out int pendingCount)
        {
            workingCount = this.workerEngine.WorkCount;
            pendingCount = this.workerEngine.MaxWaitWorkCount;
        }
    }
}
