/*
 * Sends a heartbeat on a fixed cycle. An AgileCycleEngine calls EngineAction back each period, and
 * EngineAction forwards to SendHeartbeatIfConnected. Nothing is sent until Start is called, and
 * Stop halts the engine.
 */
using ESBasic.Threading.Engines;
using ClientMessaging;
using EngineHeartbeat;

namespace EngineHeartbeat
{
    internal class HeartBeatMonitor : IEngineActor
    {
        private AgileCycleEngine engine;
        private BasicOutterClient client;

        /// <summary>
        /// The engine sends a heartbeat through the client every spanInSecs seconds.
        /// </summary>
        public HeartBeatMonitor(BasicOutterClient client, int spanInSecs)
        {
            this.client = client;
            this.engine = new AgileCycleEngine(this);
            this.engine.DetectSpanInSecs = spanInSecs;
        }

        public void Start()
        {
            // A span of zero or less leaves the engine unstarted, which turns heartbeats off
            // entirely.
            if (engine.DetectSpanInSecs > 0)
            {
                engine.Start();
            }
        }

        public void Stop()
        {
            engine.Stop();
        }

        /// <summary>
        /// 每隔一段时间进行检测
        /// </summary>
        public bool EngineAction()
        {
            this.SendHeartbeatIfConnected();
            return true;
        }

        /// <summary>
        /// 已登录时发送心跳消息
        /// </summary>
        public void SendHeartbeatIfConnected()
        {
            // Skipped while the client is null or not logged on, so cycles that run before logon
            // send nothing.
            if (client != null && client.IsLoggedOn)
            {
                client.SendHeartBeatMessage();
            }
        }
    }
}
