/*
 * Builds one access-control permission object for an item type and then configures it. The
 * permission's class is chosen first by exact item type name, then by the polymorphic, xClass and
 * content-property membership tests, then by whether the type is a relationship. Domain access
 * rules are set when the derived-relationship query returns a list. The active mandatory access
 * policies whose AppliedTo lists the item type are set when the class supports them. Those
 * policies sit behind a Lazy, so GetAllPermissions asks for them at most once and only if some
 * permission needs them. MacService and MacConditionCompiler are also built lazily and reused by
 * every relationship and default permission this factory makes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Aras.IOM;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.AccessControl.Domain;
using Aras.Server.Core.AccessControl.Inherited;
using Aras.Server.Core.AccessControl.Mandatory;
using Aras.Server.Core.AccessControl.Mandatory.Queries;
using Aras.Server.Core.AccessControl.RoleBased;

namespace Aras.Server.Core.AccessControl
{
    /// <summary>
    /// Builds the permission object of an item type from the item type cache: the types whose access
    /// is inherited from others get their own classes, the rest are secured by their own permissions
    /// (relationships through the relationship class). Where the chosen class supports them, the
    /// active domain access rules and the active mandatory access policies of the item type are set
    /// on it.
    /// </summary>
    internal class ItemTypePermissionFactory : IItemTypePermissionFactory
    {
        /// <summary>
        /// Only policies in this state are fetched, so a policy in any other state never reaches a
        /// permission.
        /// </summary>
        private const string ActiveMacPolicyState = "Active";

        private readonly IDatabase _database;
        private readonly ICacheItemType _cacheItemType;
        private readonly ICacheRelationshipType _cacheRelationshipType;
        private readonly ICacheProperties _cacheProperties;
        private readonly ICachePermissions _cachePermissions;
        private readonly IXProperties _xProperties;
        private readonly IServerConnection _serverConnection;
        private readonly IErrorLookup _errorLookup;
        /// <summary>
        /// Yields the ids of the item types GetAllPermissions builds permissions for; it is always
        /// asked with the empty context.
        /// </summary>
        private readonly IQuery<FindItemTypeIdsForSecuredFunctionsContext, IReadOnlyCollection<string>> _findItemTypeIdsForSecuredFunctionsQuery;
        /// <summary>
        /// Besides GetPermission, this query is also handed to RelationshipItemTypePermission, so
        /// both read derived relationships the same way.
        /// </summary>
        private readonly IQuery<DerivedRelationshipInfoUnderDomainAccessControlContext, List<DerivedRelationshipInfo>> _derivedRelationshipInfoUnderDomainAccessControlQuery;
        private readonly IQuery<FindMacPoliciesByStateContext, IReadOnlyCollection<MacPolicy>> _findMacPoliciesByStateQuery;

        /// <summary>
        /// Built on first use, as the permissions that take mandatory access control need them; the
        /// compiler reads the database's connection then.
        /// </summary>
        private readonly Lazy<MacService> _macService;
        /// <summary>
        /// Built once per factory, like _macService. Its factory makes its own Innovator over the
        /// server connection, and the parser and the compiler share that one instance.
        /// </summary>
        private readonly Lazy<MacConditionCompiler> _macConditionCompiler;

        /// <summary>
        /// cacheIdentity, cacheXProperties, sessionI18NProvider, corporateTimeZoneProvider and
        /// queryItemToItemTypeConverter are not kept as fields; they are captured only by the two
        /// lazy factories below.
        /// </summary>
        public ItemTypePermissionFactory(
            IDatabase database,
            ICacheItemType cacheItemType,
            ICacheRelationshipType cacheRelationshipType,
            ICacheProperties cacheProperties,
            ICacheIdentity cacheIdentity,
            ICachePermissions cachePermissions,
            ICacheXProperties cacheXProperties,
            IXProperties xProperties,
            IServerConnection serverConnection,
            IErrorLookup errorLookup,
            ISessionI18nProvider sessionI18NProvider,
            ICorporateTimeZoneProvider corporateTimeZoneProvider,
            IQueryItemToItemTypeConverter queryItemToItemTypeConverter,
            IQuery<FindItemTypeIdsForSecuredFunctionsContext, IReadOnlyCollection<string>> findItemTypeIdsForSecuredFunctionsQuery,
            IQuery<DerivedRelationshipInfoUnderDomainAccessControlContext, List<DerivedRelationshipInfo>> derivedRelationshipInfoUnderDomainAccessControlQuery,
            IQuery<FindMacPoliciesByStateContext, IReadOnlyCollection<MacPolicy>> findMacPoliciesByStateQuery)
        {
            _database = database;
            _cacheItemType = cacheItemType;
            _cacheRelationshipType = cacheRelationshipType;
            _cacheProperties = cacheProperties;
            _cachePermissions = cachePermissions;
            _xProperties = xProperties;
            _serverConnection = serverConnection;
            _errorLookup = errorLookup;
            _findItemTypeIdsForSecuredFunctionsQuery = findItemTypeIdsForSecuredFunctionsQuery;
            _derivedRelationshipInfoUnderDomainAccessControlQuery = derivedRelationshipInfoUnderDomainAccessControlQuery;
            _findMacPoliciesByStateQuery = findMacPoliciesByStateQuery;
            // The lambdas capture the constructor arguments, so the services see the same
            // instances as the fields. Lazy's default mode runs each factory at most once, even
            // when several threads ask for Value together.
            _macService = new Lazy<MacService>(() => new MacService(
                new Innovator(serverConnection),
                database,
                cacheItemType,
                cacheProperties,
                cacheIdentity,
                cachePermissions,
                errorLookup,
                xProperties,
                sessionI18NProvider));
            _macConditionCompiler = new Lazy<MacConditionCompiler>(() =>
            {
                var innovator = new Innovator(serverConnection);
                return new MacConditionCompiler(
                    new MacConditionParser(innovator, cacheProperties, errorLookup, xProperties, cachePermissions),
                    database.InnDatabase,
                    cacheItemType,
                    cacheProperties,
                    cachePermissions,
                    cacheIdentity,
                    errorLookup,
                    xProperties,
                    cacheXProperties,
                    innovator,
                    corporateTimeZoneProvider,
                    queryItemToItemTypeConverter);
            });
        }

        /// <summary>
        /// One permission for each item type that has a secured function; the active policies are
        /// read once for all of them.
        /// </summary>
        public IReadOnlyCollection<IItemTypePermission> GetAllPermissions()
        {
            // One Lazy is shared by every GetPermission in this call, so the policy query runs at
            // most once for all item types. It does not run at all if no chosen class supports
            // mandatory access control.
            var activeMacPolicies = new Lazy<IReadOnlyCollection<MacPolicy>>(GetActiveMacPolicies);
            // Each id is resolved through the item type cache. ToList forces every permission to
            // be built before returning, so the Lazy is consumed inside this call.
            return _findItemTypeIdsForSecuredFunctionsQuery.Ask(FindItemTypeIdsForSecuredFunctionsContext.Empty)
                .Select(itemTypeId => GetPermission(_cacheItemType.GetItemType(CriteriaType.Id, itemTypeId), activeMacPolicies))
                .ToList();
        }

        public IItemTypePermission GetPermissionById(string itemTypeId)
        {
            // A single lookup gets a fresh Lazy, so each call that needs policies queries them
            // again rather than reusing a previous result.
            return GetPermission(
                _cacheItemType.GetItemType(CriteriaType.Id, itemTypeId),
                new Lazy<IReadOnlyCollection<MacPolicy>>(GetActiveMacPolicies));
        }

        private IItemTypePermission GetPermission(ItemTypeInfo itemType, Lazy<IReadOnlyCollection<MacPolicy>> activeMacPolicies)
        {
            IItemTypePermission permission = CreatePermission(itemType);

            // The chosen class decides whether domain access applies; when it does not, the
            // derived-relationship query is not asked at all.
            if (permission.IsDomainAccessControlSupported)
            {
                // The query answers null for an item type that no active domain uses.
                List<DerivedRelationshipInfo> derivedRelationshipInfos = _derivedRelationshipInfoUnderDomainAccessControlQuery.Ask(
                    new DerivedRelationshipInfoUnderDomainAccessControlContext(itemType.Id));
                // An empty list is still set on the permission; only a null answer skips the call.
                if (derivedRelationshipInfos != null)
                {
                    permission.SetDomainAccessControl(derivedRelationshipInfos);
                }
            }

            if (permission.IsMandatoryAccessControlSupported)
            {
                // Reading Value runs the policy query on first use. A policy is kept when any
                // AppliedTo id equals the item type id under GuidModuleInternal.EqualityComparer.
                // Example: a policy applied to A and B is kept for item type B and dropped for C.
                // C then gets an empty list, which is still set.
                permission.SetMandatoryAccessControlPolicies(activeMacPolicies.Value
                    .Where(policy => policy.AppliedTo.Any(appliedTo => GuidModuleInternal.EqualityComparer.Equals(appliedTo.Id, itemType.Id)))
                    .ToList());
            }

            return permission;
        }

        private IReadOnlyCollection<MacPolicy> GetActiveMacPolicies()
        {
            return _findMacPoliciesByStateQuery.Ask(new FindMacPoliciesByStateContext(ActiveMacPolicyState));
        }

        /// <summary>
        /// The item types whose access follows other items come first, by name or by the
        /// polymorphic item types they belong to; they are relationships, so the relationship rule
        /// comes after them.
        /// </summary>
        private IItemTypePermission CreatePermission(ItemTypeInfo itemType)
        {
            // The string switch is an exact, case-sensitive match. These eight classes are built
            // only from the database and the two caches, with no item type passed in.
            switch (itemType.Name)
            {
                case "File":
                    return new FileItemTypePermission(_database, _cacheItemType, _cacheProperties);
                case "fr_Representation":
                    return new FileRepresentationItemTypePermission(_database, _cacheItemType, _cacheProperties);
                case "fr_RepresentationFile":
                    return new FileRepresentationFileItemTypePermission(_database, _cacheItemType, _cacheProperties);
                case "SecureMessage":
                    return new SecureMessageItemTypePermission(_database, _cacheItemType, _cacheProperties);
                case "SecureMessageAudio":
                    return new SecureMessageAudioItemTypePermission(_database, _cacheItemType, _cacheProperties);
                case "SecureMessageVideo":
                    return new SecureMessageVideoItemTypePermission(_database, _cacheItemType, _cacheProperties);
                case "SecureMessageFlaggedBy":
                    return new SecureMessageFlaggedByItemTypePermission(_database, _cacheItemType, _cacheProperties);
                case "SecureMessageMarkup":
                    return new SecureMessageMarkupItemTypePermission(_database, _cacheItemType, _cacheProperties);
            }

            // Membership in the file container or SSVC polymorphic item types is tested before the
            // generic relationship rule, so such item types never reach it.
            if (PolymorphicItemTypePermission.IsFileContainerItemsItemType(itemType) || PolymorphicItemTypePermission.IsSsvcItemsItemType(itemType))
            {
                return new PolymorphicItemTypePermission(itemType, _database, _cacheItemType, _cacheProperties, _xProperties, _cachePermissions, _serverConnection, _errorLookup);
            }

            if (XClassifiableItemXClassItemTypePermission.IsAutoRelationshipOnXClass(itemType))
            {
                return new XClassifiableItemXClassItemTypePermission(itemType, _database, _cacheItemType, _cacheRelationshipType, _cacheProperties, _xProperties, _cachePermissions, _serverConnection, _errorLookup);
            }

            if (ContentPropertyItemsItemTypePermission.IsContentPropertyItem(itemType))
            {
                return new ContentPropertyItemsItemTypePermission(itemType, _database, _cacheItemType, _cacheRelationshipType, _cacheProperties, _xProperties, _cachePermissions, _serverConnection, _errorLookup);
            }

            // Only this branch and the final fallback read _macService.Value and
            // _macConditionCompiler.Value. The MAC services are therefore built the first time
            // such a permission is made.
            if (itemType.IsRelationship)
            {
                return new RelationshipItemTypePermission(itemType, _macService.Value, _macConditionCompiler.Value, _database, _cacheItemType, _cacheRelationshipType, _cacheProperties,
                    _derivedRelationshipInfoUnderDomainAccessControlQuery, _xProperties, _cachePermissions, _serverConnection, _errorLookup);
            }

            // The fallback for every item type that matched nothing above and is not a
            // relationship.
            return new ItemTypeInfoItemTypePermission(itemType, _macService.Value, _macConditionCompiler.Value, _database, _cacheItemType, _cacheProperties, _xProperties, _cachePermissions, _serverConnection, _errorLookup);
        }
    }
}
