/*
 * Describes one classification class and the extra properties it allows, and works out what the
 * class inherits from its ancestors. Create builds an instance from a data row with an empty
 * property list and empty permission dictionaries. GetClassPropertiesFlatten asks the cache for
 * the classification tree matching SourceId, gets the chain from this class up to the root, and
 * merges every class's properties from the root down. GetClassProperties fills each class's
 * properties from cached definitions. HasClassificationPermission checks the permission
 * dictionary, keyed by item type, for the current user.
 */
using System.Collections.Generic;
using System.Linq;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    [System.Serializable]
    internal class XClassInfo
    {
        internal string Id { get; }
        internal string RefId { get; }
        internal string Name { get; }
        internal string? Label { get; }
        internal string SourceId { get; }
        internal string XPropertiesSortOrder { get; }
        internal Dictionary<string, XClassificationPermission> XClassificationPermissions { get; }
        internal Dictionary<string, XClassificationPropValuePermission> XClassificationPropValuePermissions { get; }
        internal List<ClassAllowedXProperty> ClassProperties { get; }

        internal void AddClassProperty(ClassAllowedXProperty allowedXProperty)
        {
            ClassProperties.Add(allowedXProperty);
        }

        /// <summary>
        /// Both projections are lazy LINQ queries over ClassProperties, so properties added after
        /// the call still appear when the result is enumerated.
        /// </summary>
        internal IEnumerable<string> GetClassPropertiesId()
        {
            return ClassProperties.Select(classProperty => classProperty.Id);
        }

        internal IEnumerable<string> GetClassPropertiesRelationshipId()
        {
            return ClassProperties.Select(classProperty => classProperty.RelationshipId);
        }

        /// <summary>
        /// Fetches the definitions for all own properties in one batch cache call, fills each
        /// property from its definition and returns the list the class holds, not a new one. An
        /// empty list skips the cache call, and entries are filled again on every call.
        /// </summary>
        internal ICollection<ClassAllowedXProperty> GetClassProperties(ICacheXProperties cache)
        {
            if (ClassProperties.Count > 0)
            {
                var xPropDefinitions = cache.GetXProperties(
                    ClassProperties.Select(xProp => xProp.Id));
                foreach (ClassAllowedXProperty classProperty in ClassProperties)
                {
                    classProperty.PopulateByDefinition(
                        xPropDefinitions[classProperty.Id]);
                }
            }
            return ClassProperties;
        }

        /// <summary>
        /// Matching on Id keeps only the ids this class declares itself, but yields the flattened
        /// entry. For an id an ancestor also declares, that entry is the ancestor's entry with this
        /// class's override applied. An id listed twice in ClassProperties is yielded twice.
        /// </summary>
        internal IEnumerable<ClassAllowedXProperty> GetOwnClassProperties(ICacheXProperties cache)
        {
            return GetClassPropertiesFlatten(cache)
                .Values
                .Join
                (
                    ClassProperties,
                    flattenProperty => flattenProperty.Id,
                    ownProperty => ownProperty.Id,
                    (flattenProperty, ownProperty) => flattenProperty
                );
        }

        /// <summary>
        /// Example: for Root &gt; Mid &gt; Leaf, calling this on Leaf gets [Leaf, Mid, Root], and
        /// Reverse processes Root first. A property declared on both Root and Leaf is therefore
        /// stored from Root and then overridden with Leaf's values, so the most specific class is
        /// applied last.
        /// </summary>
        internal IDictionary<string, ClassAllowedXProperty> GetClassPropertiesFlatten(ICacheXProperties cache)
        {
            var allowedPropertiesDictionary = new Dictionary<string, ClassAllowedXProperty>();
            var xClassHierarchyFromItemClassToRootClass = cache
                .GetXClassificationTreeInfo(SourceId)
                .GetSelfAndParentClasses(Id, cache);
            foreach (XClassInfo xClass in xClassHierarchyFromItemClassToRootClass.AsEnumerable().Reverse())
            {
                foreach (ClassAllowedXProperty allowedProperty in xClass.GetClassProperties(cache))
                {
                    if (allowedPropertiesDictionary.TryGetValue(allowedProperty.Id, out var allowedPropertyExisting))
                    {
                        allowedPropertyExisting.Override(allowedProperty);
                    }
                    else
                    {
                        // Only the first occurrence of an id is stored, taken from Clone(); every
                        // later occurrence is merged into that stored entry through Override.
                        allowedPropertiesDictionary.Add(
                            allowedProperty.Id,
                            allowedProperty.Clone()
                        );
                    }
                }
            }
            return allowedPropertiesDictionary;
        }

        /// <summary>
        /// The required columns are cast straight to string, while label defaults to null and
        /// xproperties_sort_order to an empty string. The property list and both permission
        /// dictionaries start empty, and AddClassProperty is how this class adds to the list.
        /// </summary>
        internal static XClassInfo Create(IInnovatorDataSet dataSet)
        {
            var id = (string)dataSet["id"]!;
            var refId = (string)dataSet["ref_id"]!;
            var name = (string)dataSet["name"]!;
            var label = (string)dataSet["label", null]!;
            var sourceId = (string)dataSet["source_id"]!;
            string xPropertiesSortOrder = (string)dataSet["xproperties_sort_order", string.Empty]!;
            var classProperties = new List<ClassAllowedXProperty>();
            var xClassificationPermissions = new Dictionary<string, XClassificationPermission>();
            var xClassificationPropValuePermissions = new Dictionary<string, XClassificationPropValuePermission>();

            return new XClassInfo(
                id,
                refId,
                name,
                label,
                sourceId,
                xPropertiesSortOrder,
                classProperties,
                xClassificationPermissions,
                xClassificationPropValuePermissions
            );
        }

        /// <summary>
        /// Null collection arguments are replaced with empty ones, so the members can enumerate and
        /// look up without null checks.
        /// </summary>
        internal XClassInfo(
            string id,
            string refId,
            string name,
            string? label,
            string sourceId,
            string xPropertiesSortOrder,
            List<ClassAllowedXProperty> classProperties,
            Dictionary<string, XClassificationPermission> xClassificationPermissions,
            Dictionary<string, XClassificationPropValuePermission> xClassificationPropValuePermissions)
        {
            Id = id;
            RefId = refId;
            Name = name;
            Label = label;
            SourceId = sourceId;
            XPropertiesSortOrder = xPropertiesSortOrder;
            ClassProperties = classProperties ?? new List<ClassAllowedXProperty>();
            XClassificationPermissions = xClassificationPermissions ?? new Dictionary<string, XClassificationPermission>();
            XClassificationPropValuePermissions = xClassificationPropValuePermissions ?? new Dictionary<string, XClassificationPropValuePermission>();
        }

        /// <summary>
        /// The result carries permType's name. Root identity passes at once, and an item type with
        /// no permission entry fails. Otherwise the identities whose access flag for permType is
        /// set decide the result: HasPermissions, CheckInDb when the match comes only through the
        /// dynamic identities list, or NoPermissions.
        /// </summary>
        internal DependentPermissionCheck HasClassificationPermission(
            XClassificationPermissionType permType,
            string itemTypeId,
            ISecurityPermissions secPermissions)
        {
            if (secPermissions.UserHasRootIdentity())
            {
                return new DependentPermissionCheck(
                    permType.ToString(),
                    PermissionCheckResult.HasPermissions);
            }

            if (!XClassificationPermissions.ContainsKey(itemTypeId))
            {
                return new DependentPermissionCheck(
                    permType.ToString(),
                    PermissionCheckResult.NoPermissions);
            }

            // The null-conditional chain stops and leaves identityIds null when the entry or its
            // AccessList is null. Both branches below then skip, and NoPermissions is kept.
            string[]? identityIds = XClassificationPermissions[itemTypeId]
                ?.AccessList
                ?.Where(classificationAccess =>
                    classificationAccess.PermissionTypes[permType])
                .Select(classificationAccess => classificationAccess.IdentityId)
                .ToArray();

            var dependentClassificationPermissionCheck =
                new DependentPermissionCheck(
                    permType.ToString(),
                    PermissionCheckResult.NoPermissions);
            if (identityIds is not null && secPermissions.IdentityListHasId(identityIds))
            {
                dependentClassificationPermissionCheck.PermissionCheckResult =
                    PermissionCheckResult.HasPermissions;
            }
            else if (identityIds is not null &&
                     secPermissions.IdentityListHasId(SysIdentities.DynamicIdentitiesList, identityIds))
            {
                dependentClassificationPermissionCheck.PermissionCheckResult =
                    PermissionCheckResult.CheckInDb;
            }

            //if we have rights to edit IsClassified we automatically have rights to see it
            if (dependentClassificationPermissionCheck.PermissionCheckResult ==
                PermissionCheckResult.HasPermissions &&
                permType != XClassificationPermissionType.Can_Get_IsClassified)
            {
                // A granted result is replaced by the Can_Get_IsClassified check for the same item
                // type, so the caller gets that check's type and result. For example, if the read
                // flag is held only through a dynamic identity, the answer comes back as
                // CheckInDb. The nested call cannot recurse again, because its type is
                // Can_Get_IsClassified.
                return HasClassificationPermission(
                    XClassificationPermissionType.Can_Get_IsClassified,
                    itemTypeId,
                    secPermissions);
            }

            return dependentClassificationPermissionCheck;
        }
    }
}
