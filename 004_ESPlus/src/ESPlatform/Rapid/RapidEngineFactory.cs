/*
 * Static factory that hides the concrete classes behind platform interfaces. One method builds a
 * server engine from its own ID and the address and transfer port of the central server it uses.
 * The other builds a platform server host from a transfer port, an assignment policy and two
 * optional settings.
 */
namespace ESPlatform.Rapid
{
	using System.Collections.Generic;

	using ESBasic;

	using SelneVex;

	using ESPlatform.Server;


    /// <summary>
    /// Platform 快速开发引擎的工厂类，你可以通过它创建 Rapid 引擎的实例
    /// </summary>
    public static class RapidEngineFactory
	{
		/// <summary>
		/// 创建一个服务器端的引擎
		/// </summary>
		/// <returns>服务器端的引擎</returns>
		public static IPlatformRapidServerEngine CreateServerEngine(
            string currentServerID,
            string acmsIP,
            int acmsTransferPort)
		{
			// The three arguments are passed on unchanged. Callers get only the
			// IPlatformRapidServerEngine interface, so the concrete engine type can change without
			// touching them.
			return new ESPlus.Rapid.RapidServerEngine(
                currentServerID,
                acmsIP,
                acmsTransferPort);
		}

        /// <summary>
        /// 创建一个服务器的引擎。
        /// </summary>
        /// <param name="transferPort">平台传输数据的端口</param>
        /// <param name="serverAssignedPolicy">服务的分配策略</param>
        /// <param name="incompatibleDevicePairList">服务器之间的硬件兼容性列表，你可以通过本列表来设置必须部署在一起，或者禁止部署在一起的互斥资源对</param>
        /// <param name="serverTokenAssigner">服务器分配令牌的器</param>
        public static ESPlatform.Platform.IPlatformServer CreatePlatformServer(
            int transferPort,
            ESPlatform.Platform.ServerAssignedPolicy serverAssignedPolicy,
            List<DevicePair> incompatibleDevicePairList = null,
            ESPlatform.Platform.IServerTokenAssigner serverTokenAssigner = null)
		{
			// If the caller omits the device-pair list or the token assigner, null is passed
			// straight through to the host constructor.
			return new ServerHost.PlatformServer(
                transferPort,
                serverAssignedPolicy,
                incompatibleDevicePairList,
                serverTokenAssigner);
		}
	}
}
