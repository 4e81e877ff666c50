/*
 * Maps an integer message type to the name of its service.
 */
namespace ESPlus.Core
{
    /// <summary>
    /// 整个DLL中，一定要让所有的消息类型绑定到不同的ServiceName上。
    /// </summary>
    public interface IServiceTypeNameMatcher
    {
        string GetServiceName(int messageType);
    }
}
