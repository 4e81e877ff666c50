/*
 * Holds two integer end values, one for each addend, and contains no logic.
 */
using System;

namespace SelneVex.EntranceDemo.Core
{
    /// <summary>
    /// Marked so that serializers requiring the Serializable attribute accept instances.
    /// </summary>
    [Serializable]
    public class MathModel
    {
        /// <summary>
        /// 加数一正数终点
        /// </summary>
        public int FirstAddEnd { get; set; }

        /// <summary>
        /// 加数二正数终点
        /// </summary>
        public int SecondAddEnd { get; set; }
    }
}
