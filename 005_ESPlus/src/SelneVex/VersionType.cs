/*
 * Edition tiers the platform distinguishes, from Free to Enterprise.
 */
namespace SelneVex
{
    using ESBasic.Security;

    public enum VersionType
    {
        Free, Professional, Extended, Enterprise
    }
}
