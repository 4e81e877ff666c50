/*
 * Sends heartbeats on a cycle: the cycle engine calls EngineAction each round, which pulses a
 * heartbeat when a channel is present and passes its check.
 */
using System.Runtime.CompilerServices;


namespace HeartbeatEngine
{
    class HeartbeatActor : ESBasic.Threading.Engines.IEngineActor
    {
        private ESBasic.Threading.Engines.AgileCycleEngine cycleEngine;
        private f6GcbJI82LWBOUrPAUl.HeartbeatChannel heartbeatChannel;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartCycleIfDetecting()
        {
            // A DetectSpanInSecs of zero or less leaves the cycle unstarted; StopCycle calls Stop
            // either way.
            if (this.cycleEngine.DetectSpanInSecs > 0)
            {
                this.cycleEngine.Start();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StopCycle()
        {
            this.cycleEngine.Stop();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool EngineAction()
        {
            this.PulseHeartbeat();
            // Returns true whether or not a heartbeat was actually sent.
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PulseHeartbeat()
        {
            // A null channel or a false check skips the send silently.
            if ((this.heartbeatChannel != null) && (this.heartbeatChannel.DvoGDbywat()))
            {
                this.heartbeatChannel.SendHeartBeatMessage();
            }
        }
    }
}
