/*
 * Wraps a WorkerEngine so that queued messages are handed to a callback supplied at construction.
 * The constructor sets the thread count, registers this object as the engine's processor, then
 * initializes and starts the engine, so EnqueueWork can be used as soon as the object exists.
 * Process is the method the engine calls back with each message.
 */
namespace WorkQueue
{
    class WorkQueueProcessor : ESBasic.Threading.Engines.IWorkProcesser<MessageModels.Message>
    {
        private ESBasic.Threading.Engines.WorkerEngine<MessageModels.Message> workerEngine;
        private ESBasic.CbGeneric<MessageModels.Message> processHandler;
        #region  初始化
        public WorkQueueProcessor(int workerThreadCount, ESBasic.CbGeneric<MessageModels.Message> handler)
        {
            workerEngine = new ESBasic.Threading.Engines.WorkerEngine<MessageModels.Message>();
            processHandler = handler;
            workerEngine.WorkerThreadCount = workerThreadCount;
            // Registering itself is what routes each queued message back into Process.
            workerEngine.WorkProcesser = this;
            workerEngine.Initialize(100000);
            workerEngine.Start();
        }
        #endregion
        #region  IWorkProcesser Members

        public void Process(MessageModels.Message data)
        {
            // Passes the message to the handler unchanged.
            processHandler(data);
        }

        #endregion
        #region    增加数据块

        /// <summary>
        /// 增加工作内容.
        /// </summary>
        /// <param name="data"></param>
        public void EnqueueWork(MessageModels.Message data)
        {
            workerEngine.AddWork(data);
        }
        #endregion
        #region    引擎状况

        /// <summary>
        /// 获取数据块排队情况
        /// </summary>
        public void GetWorkCounts(out int workCount, out int maxWaitWorkCount)
        {
            workCount = workerEngine.WorkCount;
            maxWaitWorkCount = workerEngine.MaxWaitWorkCount;
        }
        #endregion
    }
}
