/*
 * Carries a server's CPU usage, memory usage and online count as plain settable values; nothing
 * checks ranges, so a negative count passes through unchanged.
 */
namespace ESPlatform.Core
{
    public class PerformanceContract
    {
        private float cpuUsage;
        public float CpuUsage
        {
            get { return cpuUsage; }
            set { cpuUsage = value; }
        }

        private float memoryUsage;
        public float MemoryUsage
        {
            get { return memoryUsage; }
            set { memoryUsage = value; }
        }

        private int onlineCount;
        public int OnlineCount
        {
            get { return onlineCount; }
            set { onlineCount = value; }
        }
    }
}
