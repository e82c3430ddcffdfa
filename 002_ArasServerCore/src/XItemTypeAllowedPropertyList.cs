/*
 * Holds, for one source item type, a read-only list of the extra properties it allows, sorted by
 * name. GetInstance loads the list from xItemTypeAllowedProperty rows and completes it from cached
 * property definitions. ToArrayList turns the list into XML nodes. The static key and dependency
 * helpers, together with GetGuidsItemDependsOn, tie the cached entry to its relationship rows.
 */
using Aras.IOME;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

namespace Aras.Server.Core
{
    [System.Serializable]
    internal class XItemTypeAllowedPropertyList : ReadOnlyCollection<AllowedXProperty>, ICacheable
    {
        internal XItemTypeAllowedPropertyList(IList<AllowedXProperty> properties)
            : base(properties)
        {
        }

        /// <summary>
        /// Every node is created from one new XML document, in list order.
        /// </summary>
        internal ArrayList ToArrayList()
        {
            var arrayList = new ArrayList(Count);
            var xmlDoc = BaseXml.CreateNewXMLDocument();
            for (int i = 0; i < Count; ++i)
            {
                arrayList.Add(this[i].ToXml(xmlDoc));
            }
            return arrayList;
        }

        internal static CacheItemTypeRegion GetItemTypeDependencies()
        {
            return new CacheItemTypeRegion(new[]
            {
                "xItemTypeAllowedProperty"
            });
        }

        /// <summary>
        /// The key holds only a fixed name and the source id, with no region id.
        /// </summary>
        internal static ArrayList GetKey(string sourceId)
        {
            return new ArrayList
            {
                "GetxItemTypeAllowedPropertyListFromCache",
                sourceId
            };
        }

        /// <summary>
        /// Reads each relationship row into an AllowedXProperty, fetches all definitions by Id in
        /// one batch cache call, and fills each property before sorting by Name. An item type with
        /// no rows yields an empty list.
        /// </summary>
        internal static XItemTypeAllowedPropertyList GetInstance(
            string sourceId,
            IInnovatorDatabase iInnovatorDatabase,
            ICacheXProperties cache)
        {
            var innDbParams = new InnovatorDBCommandParameterCollection();
            // The source id goes in as an item-typed parameter named @id, which the WHERE clause
            // refers to.
            innDbParams.Add("@id", InnovatorDataType.item_, sourceId);
            string query = string.Format(
                CultureInfo.InvariantCulture,
                @"
SELECT id as REL_ID, related_id as XPROPDEF_ID
FROM {0} {1}
WHERE source_id=@id",
                iInnovatorDatabase.GetTableName("xItemTypeAllowedProperty"),
                iInnovatorDatabase.GetIsolationLevelSqlHintsForCacheQueries(true)
            );
            var allowedPropertiesList = new List<AllowedXProperty>();
            using (var rs = iInnovatorDatabase.ExecuteSelectCommand(query, innDbParams))
            {
                while (!rs.Eof)
                {
                    allowedPropertiesList.Add(new AllowedXProperty(rs));
                    rs.MoveNext();
                }
            }

            var xPropDefinitions = cache.GetXProperties(
                allowedPropertiesList.Select(prop => prop.Id)
            );
            foreach (AllowedXProperty allowedProp in allowedPropertiesList)
            {
                allowedProp.PopulateByDefinition(
                    xPropDefinitions[allowedProp.Id]
                );
            }

            return new XItemTypeAllowedPropertyList(
                allowedPropertiesList
                    .OrderBy(x => x.Name)
                    .ToList()
            );
        }

        /// <summary>
        /// Returns one relationship id per entry, in the list's sorted order.
        /// </summary>
        public string[] GetGuidsItemDependsOn()
        {
            var guids = new List<string>(12 * Count);
            for (int i = 0; i < Count; ++i)
            {
                var dependant = this[i];
                guids.Add(dependant.RelationshipId);
            }
            return guids.ToArray();
        }
    }
}
