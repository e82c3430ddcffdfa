/*
 * Registers the access-control services with an Autofac ContainerBuilder, mapping each concrete
 * class to the interface or closed generic IQuery<TContext, TResult> through which consumers
 * resolve it. The MAC and access-control cache registrations are made by two separate extension
 * methods, which run before the rest. Most registrations keep Autofac's default lifetime, which
 * creates a new instance for each dependency. The last three register concrete classes as
 * themselves and state that same per-dependency lifetime explicitly.
 */
using Autofac;
using Aras.Server.Core.AccessControl.Cache;
using Aras.Server.Core.AccessControl.Domain;
using Aras.Server.Core.AccessControl.RevertedSecuredFunctionSqlBuilder;
using Aras.Server.Core.AccessControl.FetchPermissions;
using Aras.Server.Core.AccessControl.FetchPermissions.Mac;
using Aras.Server.Core.AccessControl.FetchPermissions.Mac.XClassifications;
using Aras.Server.Core.AccessControl.FetchPermissions.Mac.ItemProperties;
using Aras.Server.Core.AccessControl.FetchPermissions.Mac.XCurrentUser;
using Aras.Server.Core.AccessControl.FetchPermissions.Mac.XProperty;
using Aras.Server.Core.AccessControl.FetchPermissions.Mac.XDefined;
using Aras.Server.Core.AccessControl.FetchPermissions.SrcAccess;
using Aras.Server.Core.PermissionsImplementation.GetUsersWithAccessToItems;

namespace Aras.Server.Core.AccessControl
{
	/// <summary>
	/// Holds the extension method that the server's container setup calls to add these
	/// registrations to the builder.
	/// </summary>
	internal static class ContainerBuilderExtensions
	{
		/// <summary>
		/// If a service type here is also registered elsewhere, Autofac resolves the registration
		/// made last, so calling this before or after other modules decides which implementation
		/// wins.
		/// </summary>
		internal static void RegisterAccessControlDependencies(this ContainerBuilder containerBuilder)
		{
			// These two helpers register the MAC and cache types, so this method alone wires the
			// whole access-control area.
			containerBuilder.RegisterMacDependencies();
			containerBuilder.RegisterAccessControlCacheDependencies();

			// A consumer must request exactly this closed generic type, with
			// List<DerivedRelationshipInfo> as the result; asking for IQuery with
			// IReadOnlyCollection or IList as the result would not match this registration.
			containerBuilder.RegisterType<SqlDerivedRelationshipInfoUnderDomainAccessControlQuery>()
				.As<IQuery<DerivedRelationshipInfoUnderDomainAccessControlContext, System.Collections.Generic.List<DerivedRelationshipInfo>>>();

			containerBuilder.RegisterType<RevertedSecuredFunctionSqlBuilderFactory>()
				.As<IRevertedSecuredFunctionSqlBuilderFactory>();

			containerBuilder.RegisterType<NonPersistingDerivedRelationshipSqlGenerator>()
				.As<Abstractions.Internal.INonPersistingDerivedRelationshipSqlGenerator>();

			// The class is qualified because the namespace FetchPermissions has a class of the
			// same name.
			containerBuilder.RegisterType<FetchPermissions.FetchPermissions>()
				.As<IFetchPermissions>();

			containerBuilder.RegisterType<FetchPermissionsInternalFactory>()
				.As<IFetchPermissionsInternalFactory>();

			containerBuilder.RegisterType<ItemTypeItemIdByFileIdSqlBuilder>()
				.As<IItemTypeItemIdByFileIdSqlBuilder>();

			containerBuilder.RegisterType<ItemTypeItemIdByFileRepresentationIdSqlBuilder>()
				.As<IItemTypeItemIdByFileRepresentationIdSqlBuilder>();

			containerBuilder.RegisterType<SecurityPermissionsWrapper>()
				.As<ISecurityPermissionsWrapper>();

			containerBuilder.RegisterType<ItemTypePermissionController>()
				.As<IItemTypePermissionController>();

			containerBuilder.RegisterType<ItemTypePermissionFactory>()
				.As<IItemTypePermissionFactory>();

			containerBuilder.RegisterType<SqlFindItemTypeIdsForSecuredFunctionsQuery>()
				.As<IQuery<FindItemTypeIdsForSecuredFunctionsContext, System.Collections.Generic.IReadOnlyCollection<string>>>();

			containerBuilder.RegisterType<IsAllDependsOnExistQuery>()
				.As<IIsAllDependsOnExistQuery>();

			containerBuilder.RegisterType<UserIdentityLoader>()
				.As<IUserIdentityLoader>();

			containerBuilder.RegisterType<UserIndexLoader>()
				.As<IUserIndexLoader>();

			containerBuilder.RegisterType<UserIndexProvider>()
				.As<IUserIndexProvider>();

			containerBuilder.RegisterType<UserIdentityProvider>()
				.As<IUserIdentityProvider>();

			containerBuilder.RegisterType<UserIdentityCache>()
				.As<IUserIdentityCache>();

			containerBuilder.RegisterType<ActiveMacPoliciesWithUsersCache>()
				.As<IActiveMacPoliciesWithUsersCache>();

			containerBuilder.RegisterType<MacHandler>()
				.As<IMacHandler>();

			// This query and FetchXPropertyDefined have the same result type but different context
			// types, so they are distinct services and each resolves to its own class.
			containerBuilder.RegisterType<FetchXClassClassifications>()
				.As<IQuery<XClassClassificationsByItemIdQueryContext, System.Collections.Generic.IDictionary<string, System.Collections.Generic.IReadOnlyDictionary<string, bool>>>>();

			containerBuilder.RegisterType<FetchXClassClassificationsSqlGenerator>()
				.As<IFetchXClassClassificationsSqlGenerator>();

			containerBuilder.RegisterType<FetchXPropertyDefined>()
				.As<IQuery<XPropertyDefinedByItemIdQueryContext, System.Collections.Generic.IDictionary<string, System.Collections.Generic.IReadOnlyDictionary<string, bool>>>>();

			containerBuilder.RegisterType<FetchXPropertyDefinedSqlGenerator>()
				.As<IFetchXPropertyDefinedSqlGenerator>();

			containerBuilder.RegisterType<XCurrentUserDataQuery>()
				.As<IQuery<XCurrentUserQueryContext, System.Collections.Generic.IDictionary<string, MacCurrentUser>>>();

			containerBuilder.RegisterType<ItemsSourceTypeQuery>()
				.As<IQuery<ItemsSourceTypeQueryContext, System.Collections.Generic.IReadOnlyDictionary<string, System.Collections.Generic.ISet<string>>>>();
			
			containerBuilder.RegisterType<MacCurrentItemPropertiesQuery>()
				.As<IQuery<MacCurrentItemPropertiesQueryContext, System.Collections.Generic.IReadOnlyDictionary<string, System.Collections.Generic.IReadOnlyDictionary<string, object>>>>();

			containerBuilder.RegisterType<FetchXPropertiesByItemId>()
				.As<IQuery<XPropertiesByItemIdQueryContext, System.Collections.Generic.IDictionary<string, System.Collections.Generic.IReadOnlyDictionary<string, object>>>>();

			containerBuilder.RegisterType<XPropertiesSqlGenerator>()
				.As<IXPropertiesSqlGenerator>();

			// AsSelf means these are resolved by their concrete type, not through an interface.
			containerBuilder.RegisterType<Query>()
				.AsSelf()
				.InstancePerDependency();

			containerBuilder.RegisterType<Validate>()
				.AsSelf()
				.InstancePerDependency();

			containerBuilder.RegisterType<ValidateCacheSettings>()
				.AsSelf()
				.InstancePerDependency();
		}
	}
}
