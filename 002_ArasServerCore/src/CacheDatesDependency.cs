/*
 * Tells the cache which item-type regions each of sixteen date-holding cacheable types depends on,
 * and places every one in the Metadata segment. Each entry pairs a type parameter with the region
 * produced by that same type's static GetItemTypeDependencies, so the dependency list lives with
 * the cached type and this file only gathers the entries. Register is chained: each call's
 * returned registrar receives the next entry, so the order written here is the order of
 * registration.
 */
namespace Aras.Server.Core
{
    internal class CacheDatesDependency : ICacheDependencyRegistryItem
    {
        /// <summary>
        /// Takes a registrar and does no work of its own beyond the sixteen Register calls; nothing
        /// is kept after it returns.
        /// </summary>
        public void Register(ICacheDependenciesRegistrar registrar)
        {
            // A new dates type needs one more chained Register that uses that type's own
            // GetItemTypeDependencies, because taking another type's region would register it
            // against the wrong item types.
            registrar
                .Register<LastModifiedSearchModeDate>(
                    LastModifiedSearchModeDate.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                )
                .Register<ItemTypeDates>(
                    ItemTypeDates.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                )
                .Register<ClientMethodDates>(
                    ClientMethodDates.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                )
                .Register<ClientMethodsDates>(
                    ClientMethodsDates.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                )
                .Register<IdentityDates>(
                    IdentityDates.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                )
                .Register<ListDates>(
                    ListDates.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                )
                .Register<FormDates>(
                    FormDates.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                )
                .Register<RelationshipTypeDates>(
                    RelationshipTypeDates.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                )
                .Register<ConfigurableUiDates>(
                    ConfigurableUiDates.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                )
                .Register<ConfigurableUiControlsDates>(
                    ConfigurableUiControlsDates.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                )
                .Register<PresentationConfigurationDates>(
                    PresentationConfigurationDates.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                )
                .Register<CommandBarSectionDates>(
                    CommandBarSectionDates.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                )
                .Register<ConfigurableUiCommandDates>(
                    ConfigurableUiCommandDates.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                )
                .Register<ContentTypeByDocumentItemTypeDates>(
                    ContentTypeByDocumentItemTypeDates.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                )
                .Register<XClassificationTreeDates>(
                    XClassificationTreeDates.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                )
                .Register<LifeCycleStateDates>(
                    LifeCycleStateDates.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                );
        }
    }
}
