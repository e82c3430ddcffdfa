/*
 * Names the two cache segments a dependency can belong to.
 */
namespace Aras.Server.Core
{
    public enum CacheSegmentType
    {
        Metadata = 0,
        Application = 1,
    }
}
