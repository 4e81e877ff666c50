namespace ESPlus.Rapid
{
    /// <summary>
    /// Makes the engines.
    /// </summary>
    public static class RapidEngineFactory
    {
        /// <summary>
        /// A server engine that runs on its own, outside any cluster.
        /// </summary>
        public static IRapidServerEngine CreateServerEngine()
        {
            return new RapidServerEngine();
        }

        /// <summary>
        /// A client engine: Initialize connects it to a server and logs on.
        /// </summary>
        public static IRapidPassiveEngine CreatePassiveEngine()
        {
            return new RapidClient.RapidPassiveEngine();
        }
    }
}
