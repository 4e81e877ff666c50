/*
 * Customize handler that reports, for each information type, whether it can handle it.
 */
namespace ESPlus.Application.CustomizeInfo
{
    using SelneVex;

    public interface IIntegratedCustomizeHandler : ICustomizeHandler
    {
        bool CanHandle(int informationType);
    }
}
