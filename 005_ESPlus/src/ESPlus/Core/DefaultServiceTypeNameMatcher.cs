/*
 * Names a service by the decimal text of its message type number.
 */
namespace ESPlus.Core
{
    public class DefaultServiceTypeNameMatcher : IServiceTypeNameMatcher
    {
        public string GetServiceName(int messageType)
        {
            return messageType.ToString();
        }
    }
}
