/*
 * Loads classification class definitions for a batch of class ids from the database and wraps each
 * one in a cache entry, together with the ids of the rows it was built from. GetInstance runs four
 * queries in a fixed order. The class rows come first and seed a dictionary keyed by class id.
 * Property definitions, classification permissions and property-value permissions are then read,
 * and each of them looks up its class in that dictionary and adds to it. GetKey, GetClassIdFromKey
 * and GetItemTypeDependencies describe how entries are keyed and which item types the cache region
 * watches.
 */
using Aras.IOME;
using Aras.Server.Core.Abstractions.Internal;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Aras.Server.Core
{
    /// <summary>
    /// One cache entry per class, built only by GetInstance, which sets both Value and the
    /// dependency ids through the object initializer.
    /// </summary>
    internal class XClassCache : ICacheable
    {
        /// <summary>
        /// Region identifier handed to CacheItemTypeRegion alongside the watched item type names.
        /// </summary>
        private const string XClassIdCacheId = "CDC7A52D53494D2AA19868241C891417";

        /// <summary>
        /// Ids of every row folded into Value: the class, its property links, permission links,
        /// permissions and access rows. Duplicates are not removed.
        /// </summary>
        private string[] _idsToUpdate;

        internal XClassInfo Value { get; private set; }

        /// <summary>
        /// Reads position 1 of a key built by GetKey, so the two methods must keep the same layout;
        /// a non-string element yields null instead of throwing.
        /// </summary>
        internal static string GetClassIdFromKey(ArrayList arrayList)
        {
            return arrayList[1] as string;
        }

        /// <summary>
        /// Two-element key: a fixed type tag at index 0 and the class id at index 1.
        /// </summary>
        internal static ArrayList GetKey(string classId)
        {
            return new ArrayList { "xClass", classId };
        }

        /// <summary>
        /// Lists the item types whose tables feed this cache, matching the tables queried below
        /// plus the permission and access types they link to.
        /// </summary>
        internal static CacheItemTypeRegion GetItemTypeDependencies()
        {
            return new CacheItemTypeRegion(new[]
                                               {
                                                   "xClass",
                                                   "xClass_xPropertyDefinition",
                                                   "xClass_Classification_Perm",
                                                   "xClass_xPropValue_Perm",
                                                   "Permission_ItemClassification",
                                                   "Access_ItemClassification",
                                                   "Access_PropertyValue",
                                                   "Permission_PropertyValue"
                                               },
                                           XClassIdCacheId);
        }

        /// <summary>
        /// Exposes the ids collected in GetInstance. It is null for an instance not created there.
        /// </summary>
        public string[] GetGuidsItemDependsOn()
        {
            return _idsToUpdate;
        }

        /// <summary>
        /// Builds entries for the requested ids. Ids with no matching XClass row produce no entry,
        /// so the result can be smaller than the input.
        /// </summary>
        public static IDictionary<string, XClassCache> GetInstance(IList<string> xClassesIds,
                                                                         IInnovatorDatabase database,
                                                                         ICacheInnovatorVariables cacheInnovatorVariables,
                                                                         ISessionI18nContext sessionI18NContext)
        {
            var xClassCacheValues = new Dictionary<string, XClassCache>();

            // An empty list returns an empty dictionary without touching the database, which also
            // avoids building an ItemCriteria with no values.
            if (xClassesIds.Count == 0)
            {
                return xClassCacheValues;
            }

            // Must run first: the three Populate calls index this dictionary by class id and add
            // to the objects already in it.
            var classes = GetClassesFromDb(xClassesIds, database, sessionI18NContext);

            PopulateXClassProperties(classes, database, cacheInnovatorVariables, sessionI18NContext);
            PopulateXClassPermissions(classes, database);
            PopulateXClassXPropertyValuePermissions(classes, database);

            foreach (var classInfo in classes.Values)
            {
                // Dependency ids start with the class itself, followed by the relationship ids of
                // its allowed properties.
                var ids = new List<string> { classInfo.Id };
                ids.AddRange(classInfo.GetClassPropertiesRelationshipId());

                // For a class with one item-type permission holding two access rows, this adds
                // four ids: the relationship, the permission and both access ids.
                foreach (var classificationPermission in classInfo.XClassificationPermissions.Values)
                {
                    ids.Add(classificationPermission.RelationshipId);
                    ids.Add(classificationPermission.PermissionId);

                    ids.AddRange(classificationPermission.AccessList.Select(xClassificationAccess => xClassificationAccess.Id));
                }

                // Same collection for property-value permissions, whose access rows come from the
                // property-value access table.
                foreach (var classificationPropValuePermission in classInfo.XClassificationPropValuePermissions.Values)
                {
                    ids.Add(classificationPropValuePermission.RelationshipId);
                    ids.Add(classificationPropValuePermission.PermissionId);

                    ids.AddRange(classificationPropValuePermission.AccessList.Select(accessPropertyValue => accessPropertyValue.Id));
                }

                // Indexer assignment, so a repeated class id would replace the earlier entry
                // instead of throwing.
                xClassCacheValues[classInfo.Id] = new XClassCache
                    {
                        Value = classInfo,
                        _idsToUpdate = ids.ToArray()
                    };
            }

            return xClassCacheValues;
        }

        /// <summary>
        /// Reads the XClass rows whose id is in the list, turning each row into an XClassInfo keyed
        /// by its Id.
        /// </summary>
        private static IDictionary<string, XClassInfo> GetClassesFromDb(IList<string> xClassesIds,
                                                                        IInnovatorDatabase database,
                                                                        ISessionI18nContext sessionI18NContext)
        {
            var classes = new Dictionary<string, XClassInfo>();

            // The criteria supplies both the WHERE clause text and, through the parameter
            // collection below, the values it refers to.
            var xClassesCriteria = new ItemCriteria(null, "id", xClassesIds);
            var parameters = new InnovatorDBCommandParameterCollection(xClassesCriteria);

            using (var dataSet = database.ExecuteSelectCommand(SqlToGetXClassesFromDb(xClassesCriteria, database, sessionI18NContext), parameters))
            {
                while (!dataSet.Eof)
                {
                    var xClassInfo = XClassInfo.Create(dataSet);
                    // Dictionary.Add throws if the same id comes back twice.
                    classes.Add(xClassInfo.Id, xClassInfo);

                    dataSet.MoveNext();
                }
            }

            return classes;
        }

        /// <summary>
        /// Selects the class columns that XClassInfo.Create reads, with the label resolved for the
        /// session language.
        /// </summary>
        private static string SqlToGetXClassesFromDb(ItemCriteria xClassesCriteria, IInnovatorDatabase database, ISessionI18nContext sessionI18NContext)
        {
            // Passes the session-language label column and the default-language label column to
            // the function named by sqlNull(), so the default text is used when the
            // session-language column is null.
            var labelI18N = FormattableString.Invariant($"{database.sqlNull()}({database.QuoteName(I18NHelperStatic.GetRealColumnNm("label", sessionI18NContext))}, {database.QuoteName(I18NHelperStatic.GetDefaultColumnNm("label", sessionI18NContext))})");

            // Please don't format this straight string
            return FormattableString.Invariant
                ($@"
SELECT    id,
          ref_id,
          name,
          {labelI18N} as label,
          xproperties_sort_order,
          source_id
FROM      {database.QuoteName("XClass")} {database.GetIsolationLevelSqlHintsForCacheQueries(true)}
WHERE     {xClassesCriteria.SqlClause}");
        }

        /// <summary>
        /// Adds each allowed property definition row to its owning class. It relies on every
        /// returned source_id being a key of xClasses, which the source_id filter on those same
        /// keys ensures.
        /// </summary>
        private static void PopulateXClassProperties(IDictionary<string, XClassInfo> xClasses, IInnovatorDatabase database, ICacheInnovatorVariables cacheInnovatorVariables, ISessionI18nContext sessionI18NContext)
        {
            // The keys are copied into a new list so the criteria gets an IList of the class ids
            // already loaded.
            var sourceIdsCriteria = new ItemCriteria(null, "source_id", new List<string>(xClasses.Keys));
            var parameters = new InnovatorDBCommandParameterCollection(sourceIdsCriteria);

            using (var dataSet = database.ExecuteSelectCommand(SqlToGetXClassPropertiesFromDb(sourceIdsCriteria, database, cacheInnovatorVariables, sessionI18NContext), parameters))
            {
                while (!dataSet.Eof)
                {
                    var classId = (string)dataSet["source_id"];
                    // ClassAllowedXProperty reads the current row; the indexer throws if source_id
                    // were not one of the loaded classes.
                    xClasses[classId].AddClassProperty(new ClassAllowedXProperty(dataSet));

                    dataSet.MoveNext();
                }
            }
        }

        /// <summary>
        /// Builds the property-link query. The column list depends on the stored version variables,
        /// so the result set always has the same column names even when the extended columns are
        /// not read from the table.
        /// </summary>
        internal static string SqlToGetXClassPropertiesFromDb(ItemCriteria xClassesCriteria, IInnovatorDatabase database, ICacheInnovatorVariables cacheInnovatorVariables, ISessionI18nContext sessionI18NContext)
        {
            var versionMajor = cacheInnovatorVariables.GetVarInfo("VersionMajor", null);
            var versionMinor = cacheInnovatorVariables.GetVarInfo("VersionMinor", null);
            var versionServicePack = cacheInnovatorVariables.GetVarInfo("VersionServicePack", null);

            // The extended columns are selected if any one part exceeds its threshold. Major 11,
            // minor 0, "SP12" gives 11<11, 0<0 and 12<12, all false, so nulls are used. "SP13"
            // strips to 13, and 12<13 turns them on.
            var needExtendedFields = 11 < Convert.ToInt32(versionMajor.Value, CultureInfo.InvariantCulture)
                                     || 0 < Convert.ToInt32(versionMinor.Value, CultureInfo.InvariantCulture)
                                     || 12 < Convert.ToInt32(versionServicePack.Value.Replace("SP", string.Empty), CultureInfo.InvariantCulture);

            // Relationship id and related definition id are aliased to REL_ID and XPROPDEF_ID, and
            // the rest of the column list is appended to this string.
            var query = FormattableString.Invariant($@"
SELECT    id as REL_ID,
          source_id,
          related_id as XPROPDEF_ID");

            // Label and default value both use the session-language column, with the
            // default-language column as a fallback.
            if (needExtendedFields)
            {
                var labelI18N = FormattableString.Invariant($"{database.sqlNull()}({database.QuoteName(I18NHelperStatic.GetRealColumnNm("label", sessionI18NContext))}, {database.QuoteName(I18NHelperStatic.GetDefaultColumnNm("label", sessionI18NContext))}) label");
                var defaultValueI18N = FormattableString.Invariant($"{database.sqlNull()}({database.QuoteName(I18NHelperStatic.GetRealColumnNm("default_value", sessionI18NContext))}, {database.QuoteName(I18NHelperStatic.GetDefaultColumnNm("default_value", sessionI18NContext))}) default_value");


                query += FormattableString.Invariant($@",
          inactive,
          is_required,
          override_is_required,
          {defaultValueI18N},
          override_default_value,
          readonly,
          override_readonly,
          {labelI18N},
          override_label");
            }
            else
            {
                // Placeholder NULL columns keep the same aliases as the extended branch, so the
                // row reader sees identical column names either way.
                query += FormattableString.Invariant($@",
          NULL as inactive,
          NULL as is_required,
          NULL as override_is_required,
          NULL as default_value,
          NULL as override_default_value,
          NULL as readonly,
          NULL as override_readonly,
          NULL as label,
          NULL as override_label");
            }

            // Please don't format this straight string
            query += FormattableString.Invariant($@"
FROM      {database.QuoteName("XCLASS_XPROPERTYDEFINITION")} {database.GetIsolationLevelSqlHintsForCacheQueries(true)}
WHERE     {xClassesCriteria.SqlClause}");

            return query;
        }

        /// <summary>
        /// Attaches classification permissions and their access rows to each class, one permission
        /// object per item type.
        /// </summary>
        private static void PopulateXClassPermissions(IDictionary<string, XClassInfo> xClasses, IInnovatorDatabase database)
        {
            // The column is qualified with the table alias because the query joins a second table
            // that also has a source_id.
            var xClassesCriteria = new ItemCriteria(null,
                                                    "xclass_classification_perm.source_id",
                                                    new List<string>(xClasses.Keys));
            var parameters = new InnovatorDBCommandParameterCollection(xClassesCriteria);

            using (var dataSet = database.ExecuteSelectCommand(SqlToGetXClassPermissionsFromDb(xClassesCriteria, database), parameters))
            {
                while (!dataSet.Eof)
                {
                    var classId = (string)dataSet["class_id"];
                    var itemTypeId = (string)dataSet["itemtype_id"];

                    var xClass = xClasses[classId];

                    // The join returns one row per access record, so the permission object is
                    // built from the first row for an item type, and later rows with that item
                    // type only append access entries.
                    if (!xClass.XClassificationPermissions.ContainsKey(itemTypeId))
                    {
                        xClass.XClassificationPermissions.Add(itemTypeId,
                                                              new XClassificationPermission(dataSet));
                    }

                    // Defaults to null because the LEFT OUTER JOIN yields a null access id for a
                    // permission with no access rows. In that case the permission is still created
                    // but its AccessList stays empty.
                    var classificationAcsId = (string)dataSet["classification_acs_id", null];
                    if (!string.IsNullOrEmpty(classificationAcsId))
                    {
                        var identityId = (string)dataSet["identity_id"];
                        // A flag counts as true only when the value equals "1". A missing value
                        // defaults to "0" and becomes false.
                        var classify = dataSet["can_classify", "0"].Equals("1");
                        var getIsClassify = dataSet["can_get_isclassified", "0"].Equals("1");
                        var unclassify = dataSet["can_unclassify", "0"].Equals("1");

                        xClass.XClassificationPermissions[itemTypeId].AccessList.Add(
                            new XClassificationAccess(classificationAcsId,
                                                      identityId,
                                                      classify,
                                                      getIsClassify,
                                                      unclassify));
                    }

                    dataSet.MoveNext();
                }
            }
        }

        /// <summary>
        /// Joins each class-to-permission link with the access rows of the linked permission,
        /// aliasing columns to the names read in PopulateXClassPermissions.
        /// </summary>
        private static string SqlToGetXClassPermissionsFromDb(ItemCriteria xClassesCriteria, IInnovatorDatabase database)
        {
            // Please don't format this straight string
            return FormattableString.Invariant
                ($@"
SELECT    XCLASS_CLASSIFICATION_PERM.id as xclass_classification_perm_id,
          XCLASS_CLASSIFICATION_PERM.source_id as class_id,
          XCLASS_CLASSIFICATION_PERM.itemtype_id,
          XCLASS_CLASSIFICATION_PERM.related_id as classification_perm_id,
          CLASSIFICATION_ACS.id as classification_acs_id,
          CLASSIFICATION_ACS.can_classify,
          CLASSIFICATION_ACS.can_get_isclassified,
          CLASSIFICATION_ACS.can_unclassify,
          CLASSIFICATION_ACS.related_id as identity_id
FROM      {database.QuoteName("xClass_Classification_Perm")} XCLASS_CLASSIFICATION_PERM {database.GetIsolationLevelSqlHintsForCacheQueries(true)}
            LEFT OUTER JOIN {database.QuoteName("ACCESS_ITEMCLASSIFICATION")} CLASSIFICATION_ACS {database.GetIsolationLevelSqlHintsForCacheQueries(true)}
              ON CLASSIFICATION_ACS.source_id = XCLASS_CLASSIFICATION_PERM.related_id
WHERE     {xClassesCriteria.SqlClause}");
        }

        /// <summary>
        /// Same pattern as PopulateXClassPermissions, but for property-value permissions and their
        /// access rows.
        /// </summary>
        private static void PopulateXClassXPropertyValuePermissions(IDictionary<string, XClassInfo> xClasses, IInnovatorDatabase database)
        {
            var xClassesCriteria = new ItemCriteria(null,
                                                    "XCLASS_XPROPVALUE_PERM.source_id",
                                                    new List<string>(xClasses.Keys));
            var parameters = new InnovatorDBCommandParameterCollection(xClassesCriteria);

            using (var dataSet = database.ExecuteSelectCommand(SqlToGetXClassXPropertyValuePermissionsFromDb(xClassesCriteria, database), parameters))
            {
                while (!dataSet.Eof)
                {
                    var classId = (string)dataSet["class_id"];
                    var itemTypeId = (string)dataSet["itemtype_id"];

                    var xClass = xClasses[classId];

                    // Keyed by item type: the first row for an item type creates the permission,
                    // and the remaining rows add access entries to it.
                    if (!xClass.XClassificationPropValuePermissions.ContainsKey(itemTypeId))
                    {
                        xClass.XClassificationPropValuePermissions.Add(itemTypeId,
                                                                       new XClassificationPropValuePermission(dataSet));
                    }

                    var classificationAcsId = (string)dataSet["classification_acs_id", null];
                    if (!string.IsNullOrEmpty(classificationAcsId))
                    {
                        var identityId = (string)dataSet["identity_id"];
                        // Each flag is true only for "1", and a missing value falls back to "0".
                        var changeAccess = dataSet["can_change_access", "0"].Equals("1");
                        var canGet = dataSet["can_get", "0"].Equals("1");
                        var canUpdate = dataSet["can_update", "0"].Equals("1");

                        // The constructor takes get, update and change-access in that order, which
                        // differs from the order the flags are read above.
                        xClass.XClassificationPropValuePermissions[itemTypeId].AccessList.Add(
                            new XClassificationPropValueAccess(classificationAcsId,
                                                               identityId,
                                                               canGet,
                                                               canUpdate,
                                                               changeAccess));
                    }

                    dataSet.MoveNext();
                }
            }
        }

        /// <summary>
        /// Joins class-to-property-value-permission links with their access rows, aliasing columns
        /// to the names read in PopulateXClassXPropertyValuePermissions.
        /// </summary>
        private static string SqlToGetXClassXPropertyValuePermissionsFromDb(ItemCriteria xClassesCriteria, IInnovatorDatabase database)
        {
            // Please don't format this straight string
            return FormattableString.Invariant
                ($@"
SELECT    XCLASS_XPROPVALUE_PERM.id as xclass_prop_value_perm_id,
          XCLASS_XPROPVALUE_PERM.source_id as class_id,
          XCLASS_XPROPVALUE_PERM.itemtype_id,
          XCLASS_XPROPVALUE_PERM.related_id as prop_value_perm_id,
          CLASSIFICATION_ACS.id as classification_acs_id,
          CLASSIFICATION_ACS.can_change_access,
          CLASSIFICATION_ACS.can_get,
          CLASSIFICATION_ACS.can_update,
          CLASSIFICATION_ACS.related_id as identity_id 
FROM      {database.QuoteName("xClass_xPropValue_Perm")} XCLASS_XPROPVALUE_PERM {database.GetIsolationLevelSqlHintsForCacheQueries(true)}
            LEFT OUTER JOIN {database.QuoteName("ACCESS_PROPERTYVALUE")} CLASSIFICATION_ACS {database.GetIsolationLevelSqlHintsForCacheQueries(true)}
              ON CLASSIFICATION_ACS.source_id = XCLASS_XPROPVALUE_PERM.related_id
WHERE     {xClassesCriteria.SqlClause}");
        }
    }
}
