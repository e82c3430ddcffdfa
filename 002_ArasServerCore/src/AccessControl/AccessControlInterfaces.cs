/*
 * Declares the access-control contracts. An item type permission can produce a secured function
 * and a token-protected function, and it takes domain and mandatory access settings through its
 * setters. A controller creates, drops and regenerates those functions, and a factory finds
 * permissions by item type id. Loaders and providers map identities to users and users to
 * identities, and users to integer indexes.
 */
using System;
using System.Collections.Generic;

namespace Aras.Server.Core.AccessControl
{
	/// <summary>
	/// Contravariant in TContext, so a generator written for a base context type can stand in where
	/// a derived context type is expected.
	/// </summary>
	internal interface IAccessSqlGenerator<in TContext>
	{
		AccessControlStatement GenerateSql(ItemTypeInfo itemType, TContext context);
	}

	internal interface IActiveMacPoliciesWithUsersCache
	{
		MacCurrentUser GetMacCurrentUserById(string userId);

		IReadOnlyCollection<Mandatory.MacPolicy> GetActiveMacPoliciesHavingCanGetAndCanDiscover(string itemTypeId);
	}

	internal interface IEnvironmentAttributeEvaluator
	{
		IReadOnlyCollection<Mandatory.EvaluatedEnvironmentAttribute> Execute(IEnumerable<Mandatory.EnvironmentAttributeInfo> attributes);
	}

	internal interface IIsAllDependsOnExistQuery
	{
		bool Ask(IItemTypePermission permission);

		/// <summary>
		/// MarkAdded and MarkDeleted take secured function names, not item type ids.
		/// </summary>
		void MarkAdded(string securedFunctionName);

		void MarkDeleted(string securedFunctionName);
	}

	internal interface IItemTypePermission
	{
		bool IsTokenProtected { get; }

		bool IsDomainAccessControlSupported { get; }

		bool IsMandatoryAccessControlSupported { get; }

		void SetDomainAccessControl(IEnumerable<Domain.DerivedRelationshipInfo> derivedRelationshipInfos);

		void SetMandatoryAccessControlPolicies(IEnumerable<Mandatory.MacPolicy> policies);

		string Name { get; }

		string InstanceData { get; }

		IReadOnlyCollection<string> DependsOn { get; }

		SecuredFunction GetSecuredFunction(bool isAllExists);

		TokenProtectedFunction GetTokenProtectedFunction();

		/// <summary>
		/// Exposed as a delegate that takes a string-to-string dictionary, so a caller can invoke
		/// it after regenerating the secured function.
		/// </summary>
		Action<IDictionary<string, string>> OnAfterRegenerateSecuredFunction { get; }
	}

	internal interface IItemTypePermissionController
	{
		void RegenerateSecuredFunction(IItemTypePermission permission, RegenerationStrategy strategy, RegenerationMode mode);

		/// <summary>
		/// Same as the overload above, but the permission is named by item type id.
		/// </summary>
		void RegenerateSecuredFunction(string itemTypeId, RegenerationStrategy strategy, RegenerationMode mode);

		/// <summary>
		/// This overload takes no strategy or mode.
		/// </summary>
		void RegenerateSecuredFunctions(IReadOnlyCollection<IItemTypePermission> securedFunctions);

		void RegenerateSecuredFunctions(IEnumerable<IItemTypePermission> startItemTypePermissions, RegenerationStrategy strategy, RegenerationMode mode);

		void CreateSecuredFunction(IItemTypePermission permission);

		void CreateSecuredFunction(string securedFunctionName, string securedFunctionBody);

		/// <summary>
		/// throwExceptionIfNotExists chooses whether a missing function counts as an error.
		/// </summary>
		void DropSecuredFunction(string securedFunctionName, bool throwExceptionIfNotExists);
	}

	internal interface IItemTypePermissionFactory
	{
		IReadOnlyCollection<IItemTypePermission> GetAllPermissions();

		IItemTypePermission GetPermissionById(string itemTypeId);
	}

	internal interface ISecurityPermissionsWrapper
	{
		List<string> GetIdentitiesCollectionImplementation(ICacheIdentity cacheIdentity, IList<string> aliasIdentityIds, bool fromRelatedToSourceDirection);
	}

	internal interface IUserIdentityLoader
	{
		/// <summary>
		/// Each key maps to a set, so a key's related user ids hold no duplicates.
		/// </summary>
		IReadOnlyDictionary<string, ISet<string>> GetIdentityIdUserIds();
	}

	internal interface IUserIdentityProvider
	{
		/// <summary>
		/// excludeUsersUnableToLogin defaults to false; pass true to leave out users who cannot log
		/// in.
		/// </summary>
		IReadOnlyDictionary<string, ISet<string>> GetIdentityIdWithRelatedUserIds(bool excludeUsersUnableToLogin = false);

		IReadOnlyDictionary<string, ISet<string>> GetUserIdWithRelatedIdentityIds(bool excludeUsersUnableToLogin = false);
	}

	internal interface IUserIndexLoader
	{
		/// <summary>
		/// The loader returns a mutable map read from the database, while IUserIndexProvider
		/// answers one user at a time.
		/// </summary>
		Dictionary<string, int> GetUserMappingFromDb();
	}

	internal interface IUserIndexProvider
	{
		/// <summary>
		/// The nullable result leaves room for a user with no index.
		/// </summary>
		int? GetUserIndexById(string userId);
	}

	internal enum RegenerationMode
	{
		/// <summary>
		/// Force is the zero value, so a default RegenerationMode is Force.
		/// </summary>
		Force = 0,
		Optimized = 1,
	}

	internal enum RegenerationStrategy
	{
		/// <summary>
		/// All is the zero value, so a default RegenerationStrategy is All.
		/// </summary>
		All = 0,
		OnlySelf = 1,
	}
}
