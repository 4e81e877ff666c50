/*
 * Edition levels from Free at 0 to Enterprise at 3.
 */
namespace SelneVex
{
    public enum VersionType { Free, Professional, Extended, Enterprise }
}
