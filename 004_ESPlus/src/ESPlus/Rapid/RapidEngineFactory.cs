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
            return new App.Rapid.Server.RapidServerEngine();
        }
    }
}
