/*
 * Caches xPropertyDefinition records, one entry per id, each wrapping a PropertyInfo and the ids
 * it depends on. GetInstance loads all requested ids in one query and returns a dictionary keyed
 * by property id. GetKey builds the per-id cache key that GetPropertyIdFromKey reads back.
 * GetItemTypeDependencies ties the entries to the xPropertyDefinition item type and its region id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Aras.Server.Core.Abstractions.Internal;
using Aras.IOME;

namespace Aras.Server.Core
{
    internal class XPropertyDefinitionCache : ICacheable
    {
        private const string XPropertyDefinitionIdCacheId = "5BA8FBCAA18E4610AC0A8EF2D5C7812F";
        /// <summary>
        /// GetInstance sets this for each entry it creates, and GetGuidsItemDependsOn returns it as
        /// is.
        /// </summary>
        private string[] _idsToUpdate = null!;

        /// <summary>
        /// Reads index 1, where GetKey places the property id; a non-string element there gives
        /// null.
        /// </summary>
        internal static string GetPropertyIdFromKey(ArrayList arrayList)
        {
            return arrayList[1] as string;
        }

        internal static ArrayList GetKey(string propertyId)
        {
            return new ArrayList() {
                "xPropertyDefinition",
                propertyId
            };
        }

        internal static CacheItemTypeRegion GetItemTypeDependencies()
        {
            return new CacheItemTypeRegion(new[] { "xPropertyDefinition" },
                                           XPropertyDefinitionIdCacheId);
        }

        public string[] GetGuidsItemDependsOn()
        {
            return _idsToUpdate;
        }

        internal PropertyInfo Value { get; private set; } = null!;

        /// <summary>
        /// An empty id list returns an empty dictionary without running a query. Ids with no
        /// matching row are missing from the result, and a repeated id among the rows makes
        /// Dictionary.Add throw.
        /// </summary>
        public static IDictionary<string, XPropertyDefinitionCache> GetInstance(IList<string> xPropertyDefinitionsIds,
                                                                      IInnovatorDatabase database, ISessionI18nContext sessionI18NContext, bool itemBehaviorXPropertyExists)
        {
            IDictionary<string, XPropertyDefinitionCache> dictionaryToReturn = new Dictionary<string, XPropertyDefinitionCache>();

            if (xPropertyDefinitionsIds.Count == 0)
            {
                return dictionaryToReturn;
            }

            var criteria = new ItemCriteria(null, "id", xPropertyDefinitionsIds);
            var allProperties = new Dictionary<string, PropertyInfo>();
            // Alongside the criteria parameters, the fixed value @xp and the pattern
            // @xPropertyValues are supplied for the SQL that PropertyInfoCreator.SqlToGetFromDb
            // builds.
            var innDbParams = new InnovatorDBCommandParameterCollection(criteria)
            {
                { "@xp", InnovatorDataType.string_, "xp"},
                { "@xPropertyValues", InnovatorDataType.string_, "xPropertyValues%"}
            };

            using (var resultSet = database.ExecuteSelectCommand(PropertyInfoCreator.SqlToGetFromDb(database, criteria.SqlClause,
                true, sessionI18NContext, true, true, itemBehaviorXPropertyExists, true), innDbParams))
            {
                while (!resultSet.Eof)
                {
                    InnovatorDataType datatype = DataTypesConverter.StringToInnDataTypes(((IInnovatorDataSet)resultSet).GetValue<string>("data_type"));
                    // A list, multi-value list, filter list or item data type aborts the whole
                    // batch with NotSupportedException, and the using block still disposes the
                    // result set.
                    switch (datatype)
                    {
                        case InnovatorDataType.mv_list_:
                        case InnovatorDataType.list_:
                        case InnovatorDataType.item_:
                        case InnovatorDataType.filter_list_:

                            throw new NotSupportedException(datatype.ToString());
                    }
                    PropertyInfo property = PropertyInfoCreator.Create(resultSet, true, true, true, true);

                    allProperties.Add(property.Id, property);
                    resultSet.MoveNext();
                }
            }
            // Each entry's list starts with the property's own id, then adds its source,
            // permission, creator, state, manager, team, owner, related, modifier, config, locker
            // and language ids. These are the ids GetGuidsItemDependsOn reports for that entry.
            foreach (PropertyInfo property in allProperties.Values)
            {
                List<string> guids = new List<string> { property.Id };
                guids.Add(property.SourceId);
                guids.Add(property.PermissionId);
                guids.Add(property.Id);
                guids.Add(property.CreatedById);
                guids.Add(property.CurrentState);
                guids.Add(property.ManagedById);
                guids.Add(property.TeamId);
                guids.Add(property.OwnedById);
                guids.Add(property.RelatedId);
                guids.Add(property.ModifiedById);
                guids.Add(property.ConfigId);
                guids.Add(property.LockedById);
                guids.Add(property.LangId);
                dictionaryToReturn[property.Id] = new XPropertyDefinitionCache { Value = property, _idsToUpdate = guids.ToArray() };
            }
            return dictionaryToReturn;
        }

    }
}
