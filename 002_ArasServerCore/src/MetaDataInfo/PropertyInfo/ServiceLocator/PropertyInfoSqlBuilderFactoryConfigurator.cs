/*
 * Fills the query-builder factory provider held by the service locator with a factory for each
 * property info type. Plain property types share one factory built with the session i18n provider.
 * The four allowed-X variants each get their own allowed-X factory, and the item-style system
 * properties each get a new item factory. Registrations go onto whatever instance the locator
 * holds when Configure runs, so replacing the locator's provider afterwards leaves the new one
 * without these entries.
 */
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.MetaDataInfo.PropertyInfo.ServiceLocator;

internal static class PropertyInfoSqlBuilderFactoryConfigurator
{
    public static void Configure(ISessionI18nProvider provider)
    {
        // The provider is read once and reused for every registration below, so all entries land
        // on the same provider instance.
        var factoryProvider = PropertyInfoServiceLocator.PropertyInfoSqlQueryBuilderFactoryProvider;
        // A single instance serves all fourteen plain types registered next.
        var basicFactory = new PropertyInfoSqlQueryBuilderFactory(provider);
        factoryProvider.RegisterFactory<Core.PropertyInfo>(basicFactory);
        factoryProvider.RegisterFactory<BooleanPropertyInfo>(basicFactory);
        factoryProvider.RegisterFactory<DatePropertyInfo>(basicFactory);
        factoryProvider.RegisterFactory<DecimalPropertyInfo>(basicFactory);
        factoryProvider.RegisterFactory<FloatPropertyInfo>(basicFactory);
        factoryProvider.RegisterFactory<ForeignPropertyInfo>(basicFactory);
        factoryProvider.RegisterFactory<FormattedTextPropertyInfo>(basicFactory);
        factoryProvider.RegisterFactory<IntegerPropertyInfo>(basicFactory);
        factoryProvider.RegisterFactory<SecuredStringPropertyInfo>(basicFactory);
        factoryProvider.RegisterFactory<MultiLingualStringPropertyInfo>(basicFactory);
        factoryProvider.RegisterFactory<MultiValueListPropertyInfo>(basicFactory);
        factoryProvider.RegisterFactory<TextPropertyInfo>(basicFactory);
        factoryProvider.RegisterFactory<UnsignedBigIntPropertyInfo>(basicFactory);
        factoryProvider.RegisterFactory<GlobalVersionPropertyInfo>(basicFactory);

        // Each allowed-X factory gets the provider itself plus a lambda that builds an
        // AllowedXPropertySqlQueryBuilder from the argument it is handed. The four registrations
        // differ only in the type key.
        factoryProvider.RegisterFactory<AllowedXProperty>(
            new AllowedXPropertyInfoSqlQueryBuilderFactory<AllowedXPropertySqlQueryBuilder>(
                factoryProvider,
                (p) => new AllowedXPropertySqlQueryBuilder(p)));

        factoryProvider.RegisterFactory<ExplicitAllowedXProperty>(
            new AllowedXPropertyInfoSqlQueryBuilderFactory<AllowedXPropertySqlQueryBuilder>(
                factoryProvider,
                (p) => new AllowedXPropertySqlQueryBuilder(p)));

        factoryProvider.RegisterFactory<ClassAllowedXProperty>(
            new AllowedXPropertyInfoSqlQueryBuilderFactory<AllowedXPropertySqlQueryBuilder>(
                factoryProvider,
                (p) => new AllowedXPropertySqlQueryBuilder(p)));

        factoryProvider.RegisterFactory<MergedAllowedXProperty>(
            new AllowedXPropertyInfoSqlQueryBuilderFactory<AllowedXPropertySqlQueryBuilder>(
                factoryProvider,
                (p) => new AllowedXPropertySqlQueryBuilder(p)));

        // Unlike the plain types, each item-style type here receives its own new
        // ItemPropertyInfoSqlQueryBuilderFactory rather than a shared one.
        factoryProvider.RegisterFactory<ItemPropertyInfo>(new ItemPropertyInfoSqlQueryBuilderFactory());
        factoryProvider.RegisterFactory<IdSystemPropertyInfo>(new ItemPropertyInfoSqlQueryBuilderFactory());
        factoryProvider.RegisterFactory<DataSourceSystemPropertyInfo>(new ItemPropertyInfoSqlQueryBuilderFactory());
        factoryProvider.RegisterFactory<CurrentStateSystemPropertyInfo>(new ItemPropertyInfoSqlQueryBuilderFactory());
        factoryProvider.RegisterFactory<ConfigIdSystemPropertyInfo>(new ItemPropertyInfoSqlQueryBuilderFactory());
        factoryProvider.RegisterFactory<PermissionIdSystemPropertyInfo>(new ItemPropertyInfoSqlQueryBuilderFactory());
        factoryProvider.RegisterFactory<ItemPropertyInfoEmptyDataSource>(new ItemPropertyInfoSqlQueryBuilderFactory());
    }
}
