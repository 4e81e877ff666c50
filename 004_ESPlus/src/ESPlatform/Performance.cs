/*
 * Serializable plain data holder for CPU usage, memory usage and the time of the last update.
 */
using System;

namespace ESPlatform
{
    [Serializable]
    public class Performance
    {
        public float CpuUsage
        {
            get;
            set;
        }

        public float MemoryUsage
        {
            get;
            set;
        }

        /// <summary>
        /// Stays DateTime.MinValue until a caller assigns it.
        /// </summary>
        public DateTime LastUpdateTime
        {
            get;
            set;
        }

    }
}
