/*
 * Registers the enterprise search permission services with an Autofac container, each concrete
 * type exposed under one interface. The chain runs from the FetchPermissions root through its
 * factory of item-type fetchers to the SQL builders that map files and file representations to
 * items. It continues through the user identity and index loaders, providers and caches. It ends
 * at the mandatory access control handler with its queries for classifications, defined
 * properties, current user data, item source types, and item properties and attributes.
 */
using Aras.Server.Core.AccessControl.Domain;
using Aras.Server.Core.AccessControl.Mandatory.Queries;
using Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler.Mac.ItemProperties;
using Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler.Mac.XProperty;

using Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler;
using Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler.Mac;
using Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler.Mac.ItemAttributes;
using Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler.Mac.XClassifications;
using Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler.Mac.XCurrentUser;
using Aras.Server.Core.AccessControl.RevertedSecuredFunctionSqlBuilder;

using Autofac;
using Autofac.Core;

using Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler.Mac.XDefined;
using MacCurrentUser = Aras.Server.Core.AccessControl.MacCurrentUser;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.Extensions
{
    internal static class EnterpriseSearchContainerBuilderExtensions
    {
        /// <summary>
        /// Must run on the builder before Build. Autofac's default lifetime applies, so each
        /// resolve gives a new instance. Because As names the interface, the concrete types
        /// themselves are not resolvable.
        /// </summary>
        internal static void RegisterEnterpriseSearchDependencies(this ContainerBuilder containerBuilder)
        {
            // IQuery registrations are keyed by the full closed generic type, so a consumer must
            // ask for exactly these context and result type arguments, including IDictionary
            // versus IReadOnlyDictionary and List.
            containerBuilder.RegisterType<SqlDerivedRelationshipInfoUnderDomainAccessControlQuery>()
                .As<IQuery<DerivedRelationshipInfoUnderDomainAccessControlContext,
                    System.Collections.Generic.List<DerivedRelationshipInfo>>>();

            containerBuilder.RegisterType<RevertedSecuredFunctionSqlBuilderFactory>().As<IRevertedSecuredFunctionSqlBuilderFactory>();

            // The qualified interface name fixes which IFetchPermissions is served;
            // FetchPermissionsByFile takes its root fetcher through this interface.
            containerBuilder.RegisterType<FetchPermissions>().As<EnterpriseSearchPermissionHandler.IFetchPermissions>();
            containerBuilder.RegisterType<FetchPermissionsInternalFactory>()
                .As<EnterpriseSearchPermissionHandler.IFetchPermissionsInternalFactory>();
            
            // Supplies the query that FetchPermissionsByFile pages over to map file ids to items
            // and item types.
            containerBuilder.RegisterType<ItemTypeItemIdByFileIdSqlBuilder>()
                .As<IItemTypeItemIdByFileIdSqlBuilder>();
            
            containerBuilder.RegisterType<ItemTypeItemIdByFileRepresentationIdSqlBuilder>()
                .As<IItemTypeItemIdByFileRepresentationIdSqlBuilder>();

            containerBuilder.RegisterType<SecurityPermissionsWrapper>().As<ISecurityPermissionsWrapper>();
            containerBuilder.RegisterType<UserIdentityLoader>().As<IUserIdentityLoader>();
            containerBuilder.RegisterType<UserIndexLoader>().As<IUserIndexLoader>();
            containerBuilder.RegisterType<UserIndexProvider>().As<IUserIndexProvider>();
            containerBuilder.RegisterType<UserIdentityProvider>().As<IUserIdentityProvider>();
            // IUserIdentityCache is what FetchPermissionsByFile uses to expand the file
            // administrators identity into user ids.
            containerBuilder.RegisterType<UserIdentityCache>().As<IUserIdentityCache>();
            containerBuilder.RegisterType<MacInEsCache>().As<IMacInEsCache>();

            containerBuilder.RegisterType<MacHandler>().As<IMacHandler>();
            // This query and FetchXPropertyDefined share the same result type but differ in
            // context type, so they are separate services and neither replaces the other.
            containerBuilder.RegisterType<FetchXClassClassifications>()
                .As<IQuery<XClassClassificationsByItemIdQueryContext, System.Collections.Generic.IDictionary<string,
                    System.Collections.Generic.IReadOnlyDictionary<string, bool>>>>();
            containerBuilder.RegisterType<FetchXClassClassificationsSqlGenerator>()
                .As<IFetchXClassClassificationsSqlGenerator>();

            containerBuilder.RegisterType<FetchXPropertyDefined>()
                .As<IQuery<XPropertyDefinedByItemIdQueryContext, System.Collections.Generic.IDictionary<string,
                    System.Collections.Generic.IReadOnlyDictionary<string, bool>>>>();
            containerBuilder.RegisterType<FetchXPropertyDefinedSqlGenerator>()
                .As<IFetchXPropertyDefinedSqlGenerator>();

            // MacCurrentUser here is the alias for the AccessControl type, not a type from the Mac
            // namespaces imported above.
            containerBuilder.RegisterType<XCurrentUserDataQuery>()
                .As<IQuery<XCurrentUserQueryContext, System.Collections.Generic.IDictionary<string,
                    MacCurrentUser>>>();

            containerBuilder.RegisterType<ItemsSourceTypeQuery>()
                .As<IQuery<ItemsSourceTypeQueryContext,
                    System.Collections.Generic.IReadOnlyDictionary<string, System.Collections.Generic.ISet<string>>>>();

            // The three item property and attribute queries return the same nested dictionary
            // shape and are told apart only by their context types.
            containerBuilder.RegisterType<MacCurrentItemPropertiesQuery>()
                .As<IQuery<MacCurrentItemPropertiesQueryContext,
                    System.Collections.Generic.IReadOnlyDictionary<string, System.Collections.Generic.IReadOnlyDictionary<string,
                        object>>>>();

            containerBuilder.RegisterType<MacCurrentItemAttributesQuery>()
                .As<IQuery<MacCurrentItemAttributesQueryContext,
                    System.Collections.Generic.IReadOnlyDictionary<string, System.Collections.Generic.IReadOnlyDictionary<string,
                        object>>>>();

            containerBuilder.RegisterType<MacCurrentUserItemAttributesQuery>()
                .As<IQuery<MacCurrentUserItemAttributesQueryContext,
                    System.Collections.Generic.IReadOnlyDictionary<string, System.Collections.Generic.IReadOnlyDictionary<string,
                        object>>>>();

            containerBuilder.RegisterType<FetchXPropertiesByItemId>()
                .As<IQuery<XPropertiesByItemIdQueryContext, System.Collections.Generic.IDictionary<string, System.Collections.Generic.IReadOnlyDictionary<string,
                    object>>>>();
            // Each interface is registered once in this method, so the order of these
            // registrations does not change which implementation is resolved.
            containerBuilder.RegisterType<XPropertiesSqlGenerator>()
                .As<IXPropertiesSqlGenerator>();

        }
    }
}
