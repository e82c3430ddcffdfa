/*
 * Base for item type permissions. It supplies the default secured function, which selects item
 * rows and computes a permission value per row through CROSS APPLY. GetSecuredFunction routes to
 * either the full or the fallback body depending on whether dependencies exist, and both use the
 * default body unless a subclass overrides them. It also lazily decides token protection from the
 * item type's properties, and rejects domain or mandatory configuration calls that a supporting
 * subclass fails to override.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Aras.Server.Core.AccessControl.Mandatory;
using Aras.Server.Core.AccessControl.Domain;

namespace Aras.Server.Core.AccessControl
{
    internal abstract class ItemTypePermission : IItemTypePermission
    {
        private static readonly IReadOnlyCollection<string> EmptyDependsOn = Enumerable.Empty<string>().ToList();

        protected const string DefaultSecuredFunctionTemplate = @"
SELECT item.*, gdp.id_$_permission
FROM [innovator].{0} item
CROSS APPLY (
	SELECT id_$_permission = CASE
		WHEN CHARINDEX(item.PERMISSION_ID COLLATE Latin1_General_BIN2, @perms_having_can_get) > 0 THEN 9
		ELSE (SELECT p FROM innovator.EvaluatePermissions(@type, item.PERMISSION_ID, item.created_by_id, item.managed_by_id, item.owned_by_id, item.team_id, @identity_list, @identity_list_id, @cur_user_id, /*Creator*/ '8FE5430B42014D94AE83246F299D9CC4', /*Manager*/ '9200A800443E4A5AAA80D0BCE5760307', /*Owner*/ '538B300BB2A347F396C436E9EEE1976C'))
	END
) gdp
WHERE gdp.id_$_permission > 0";

        public abstract string Name { get; }
        public abstract string InstanceData { get; }

        protected IDatabase Database { get; }
        protected ICacheItemType CacheItemType { get; }
        protected ICacheProperties CacheProperties { get; }
        public virtual IReadOnlyCollection<string> DependsOn => EmptyDependsOn;

        public virtual bool IsDomainAccessControlSupported { get; } = false;
        public virtual bool IsMandatoryAccessControlSupported { get; } = false;

        /// <summary>
        /// Null means not yet computed. Once computed, the result is kept for the life of the
        /// instance, so later property changes are not reflected.
        /// </summary>
        private bool? _isTokenProtected = null;
        public virtual bool IsTokenProtected
        {
            get
            {
                if (!_isTokenProtected.HasValue)
                {
                    ItemTypeInfo itemType = CacheItemType.TryGetItemType(CriteriaType.Name, Name);
                    // True when any property of the item type has the md5_ data type; an item type
                    // that is not in the cache gives false.
                    if (itemType != null && itemType.GetProperties(CacheProperties).Any(propertyInfo => propertyInfo.DataType == InnovatorDataType.md5_))
                    {
                        _isTokenProtected = true;
                    }
                    else
                    {
                        _isTokenProtected = false;
                    }
                }

                return _isTokenProtected.Value;
            }
        }

        public virtual void SetDomainAccessControl(IEnumerable<DerivedRelationshipInfo> derivedRelationshipInfos)
        {
            // A subclass that reports support must override this, otherwise this base version
            // throws. Types without support simply ignore the call.
            if (IsDomainAccessControlSupported)
            {
                throw new InnovatorServerException();
            }
        }

        public virtual void SetMandatoryAccessControlPolicies(IEnumerable<MacPolicy> policies)
        {
            if (IsMandatoryAccessControlSupported)
            {
                throw new InnovatorServerException();
            }
        }

        protected ItemTypePermission(IDatabase database, ICacheItemType cacheItemType, ICacheProperties cacheProperties)
        {
            Database = database;
            CacheItemType = cacheItemType;
            CacheProperties = cacheProperties;
        }

        public TokenProtectedFunction GetTokenProtectedFunction()
        {
            return new TokenProtectedFunction(InstanceData);
        }

        public virtual SecuredFunction GetSecuredFunction(bool isAllExists)
        {
            if (!isAllExists)
            {
                 return CreateSecuredFunctionFallback();
            }

            return CreateSecuredFunctionWhenAllDependsOnExist();
        }

        protected virtual SecuredFunction CreateSecuredFunctionWhenAllDependsOnExist()
        {
            return CreateDefaultSecuredFunction();
        }

        protected virtual SecuredFunction CreateSecuredFunctionFallback()
        {
            return CreateDefaultSecuredFunction();
        }

        private SecuredFunction CreateDefaultSecuredFunction()
        {
            string securedFunctionBody = string.Format(CultureInfo.InvariantCulture, DefaultSecuredFunctionTemplate, Database.InnDatabase.GetTableName(InstanceData));
            return new SecuredFunction(InstanceData, securedFunctionBody);
        }

        /// <summary>
        /// Set by subclasses. The controller invokes it with the innovator schema statement map
        /// after each permission it visits during regeneration.
        /// </summary>
        public Action<IDictionary<string, string>> OnAfterRegenerateSecuredFunction { get; protected set; }
    }
}
