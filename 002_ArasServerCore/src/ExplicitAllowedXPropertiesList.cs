/*
 * Holds, read-only, the xPropertyDefinition relationships of one source item together with their
 * define permissions, loaded from the database for the cache. GetInstance reads each relationship
 * row and parses its permission behavior. When a permission id is present, it runs a second query
 * for that permission and its access rows before building the entry. GetGuidsItemDependsOn reports
 * the relationship, permission and access ids behind the entry. ToArrayList turns the entries into
 * XML nodes that share one document.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

using Aras.IOME;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    [System.Serializable()]
    internal class ExplicitAllowedXPropertiesList : ReadOnlyCollection<ExplicitAllowedXProperty>, Aras.IOME.ICacheable
    {
        internal ExplicitAllowedXPropertiesList(IList<ExplicitAllowedXProperty> properties)
            : base(properties)
        {
        }

        /// <summary>
        /// One document is created before the loop, and every node is built from it. The result is
        /// an empty ArrayList when Count is zero.
        /// </summary>
        internal ArrayList ToArrayList()
        {
            var results = new ArrayList(this.Count);
            var doc = BaseXml.CreateNewXMLDocument();
            for (int i = 0; i < this.Count; i++)
            {
                results.Add(PropertyInfoExtensions.ToXml(this[i], doc));
            }

            return results;
        }

        internal static CacheItemTypeRegion GetItemTypeDependencies()
        {
            return new CacheItemTypeRegion(
                new[]
                    {
                        "ItemType_xPropertyDefinition",
                        "Permission_ExplicitDefine",
                        "Access_ExplicitDefine"
                    });
        }

        internal static ArrayList GetKey(string sourceId)
        {
            return new ArrayList
            {
                "GetExplicitAllowedXPropertiesList",
                sourceId
            };
        }

        /// <summary>
        /// Runs one query for the relationships and, for each relationship that has a define
        /// permission, one more query for that permission. The number of database round trips
        /// therefore grows with the number of permissioned relationships.
        /// </summary>
        internal static ExplicitAllowedXPropertiesList GetInstance(string sourceId, IInnovatorDatabase iInnovatorDatabase, II18NHelper i18NHelper)
        {
            string relationshipsSql = string.Format(CultureInfo.InvariantCulture, @"
SELECT id as REL_ID, related_id as XPROPDEF_ID, define_permission_id, define_permission_behavior
FROM {0} {1}
WHERE source_id=@id",
                iInnovatorDatabase.GetTableName("ItemType_xPropertyDefinition"), iInnovatorDatabase.GetIsolationLevelSqlHintsForCacheQueries(true));

            // This collection is reused for every permission query; it is cleared and refilled
            // with the current permission id on each pass.
            var parameters = new InnovatorDBCommandParameterCollection();

            // The LEFT OUTER JOIN keeps the permission row even when it has no access rows, in
            // which case the access columns come back NULL.
            string permissionsSql = string.Format(CultureInfo.InvariantCulture, @"
SELECT
	explicit_perm.id as explicit_perm_id, explicit_acs.id as explicit_acs_id,
	explicit_acs.can_define_explicitly, explicit_acs.can_get_isdefined_explicitly, explicit_acs.can_undefine_explicitly, explicit_acs.related_id as identity_id
FROM {0} explicit_perm {2}
LEFT OUTER JOIN {1} explicit_acs {2} ON explicit_acs.source_id=explicit_perm.id
WHERE explicit_perm.id=@perm_id", iInnovatorDatabase.QuoteName("Permission_ExplicitDefine"), iInnovatorDatabase.QuoteName("Access_ExplicitDefine"),
                iInnovatorDatabase.GetIsolationLevelSqlHintsForCacheQueries(true));

            var results = new List<ExplicitAllowedXProperty>();
            var parameters2 = new InnovatorDBCommandParameterCollection
            {
                {"@id", InnovatorDataType.item_, sourceId}
            };

            using (var relationships = iInnovatorDatabase.ExecuteSelectCommand(relationshipsSql, parameters2))
            {
                while (!relationships.Eof)
                {
                    var permId = (string)relationships["define_permission_id", null];
                    var behavior = (string)relationships["define_permission_behavior"];
                    // Underscores are removed and case is ignored before parsing, so a stored
                    // value such as "a_b" matches an enum member named AB. A value that matches no
                    // member makes Enum.Parse throw.
                    var typedBehavior = (PermissionBehavior)System.Enum.Parse(typeof(PermissionBehavior), behavior.Replace("_", string.Empty), true);
                    // A null or empty permission id means the relationship has no define
                    // permission, so no second query is run for it.
                    if (!string.IsNullOrEmpty(permId))
                    {
                        parameters.Clear();
                        parameters.Add("@perm_id", InnovatorDataType.item_, permId);
                        // The permission reader is disposed as soon as the constructor returns, so
                        // it is only readable during construction.
                        using (var permissions = iInnovatorDatabase.ExecuteSelectCommand(permissionsSql, parameters))
                        {
                            results.Add(new ExplicitAllowedXProperty(relationships, typedBehavior, permissions));
                        }
                    }
                    else
                    {
                        results.Add(new ExplicitAllowedXProperty(relationships, typedBehavior));
                    }

                    // The reader advances only at the end of the loop body, so both constructors
                    // see the current relationship row.
                    relationships.MoveNext();
                }
            }

            return new ExplicitAllowedXPropertiesList(results);
        }

        /// <summary>
        /// Each relationship adds its own id, plus the permission id and every access id when a
        /// permission is attached. For example, one relationship with a permission holding three
        /// access rows and one without a permission give (1 + 1 + 3) + 1 = 6 ids.
        /// </summary>
        public string[] GetGuidsItemDependsOn()
        {
            var result = new List<string>(Count * 12);

            for (int i = 0; i < Count; i++)
            {
                var relationship = this[i];
                result.Add(relationship.RelationshipId);
                if (relationship.ExplicitPermission != null)
                {
                    result.Add(relationship.ExplicitPermission.Id);
                    result.AddRange(relationship.ExplicitPermission.AccessList.Select(access => access.Id));
                }
            }

            return result.ToArray();
        }
    }
}
