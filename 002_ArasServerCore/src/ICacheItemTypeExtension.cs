/*
 * Adds a two-argument TryGetItemType overload to ICacheItemType that forwards with false as the
 * third argument.
 */
namespace Aras.Server.Core
{
    internal static class ICacheItemTypeExtension
    {
        internal static ItemTypeInfo TryGetItemType(this ICacheItemType cacheItemType, CriteriaType criteriaType, string criteria)
        {
            return cacheItemType.TryGetItemType(criteriaType, criteria, false);
        }
    }
}
