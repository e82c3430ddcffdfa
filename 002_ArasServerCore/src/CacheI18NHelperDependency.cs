/*
 * Registers the locales list and the languages list in the Metadata segment, each with the
 * item-type region from its own GetItemTypeDependencies; the registration is chained.
 */
namespace Aras.Server.Core
{
    internal class CacheI18NHelperDependency : ICacheDependencyRegistryItem
    {
        public void Register(ICacheDependenciesRegistrar registrar)
        {
            registrar
                .Register<LocalesList>(
                    LocalesList.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                )
                .Register<LanguagesList>(
                    LanguagesList.GetItemTypeDependencies(),
                    CacheSegmentType.Metadata
                );
        }
    }
}
