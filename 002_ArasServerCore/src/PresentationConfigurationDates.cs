/*
 * Caches, for each presentation configuration, its name, id and the newest modified date of the
 * configuration and its command bar sections. GetInstance runs the hinted query ordered by name
 * and packs the rows with CacheHelper.PackItemsMetadata. GetMaxModified nests the unhinted query
 * and takes one overall maximum, paired with a fixed label. The entry is tied to both item types
 * and to a fixed region id that also appears in the cache key.
 */
using System.Collections;
using System.Collections.Generic;

using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    [System.Serializable()]
    internal class PresentationConfigurationDates : Aras.IOME.ICacheable
    {
        private const string TypeCachePresentationConfigurationDatesId = "BDE98AE974C24A759AF406C526EFD1A7";

        internal List<MetaDataDate> Value { get; set; }

        internal static CacheItemTypeRegion GetItemTypeDependencies()
        {
            return new CacheItemTypeRegion(new string[] { "PresentationConfiguration", "PresentationCommandBarSection" }, TypeCachePresentationConfigurationDatesId);
        }

        internal static ArrayList GetKey()
        {
            return new ArrayList { "PresentationConfigurationDates", TypeCachePresentationConfigurationDatesId };
        }

        internal static PresentationConfigurationDates GetInstance(IInnovatorDatabase iInnovatorDatabase)
        {
            return new PresentationConfigurationDates
            {
                Value = CacheHelper.PackItemsMetadata(iInnovatorDatabase.ExecuteSelectCommand(GetSqlWithOrder(iInnovatorDatabase), GetParams()))
            };
        }

        public string[] GetGuidsItemDependsOn()
        {
            return new string[0];
        }

        /// <summary>
        /// The inner query already yields one date per configuration, so this outer MAX returns the
        /// newest date across all of them, or NULL if there are no configurations.
        /// </summary>
        internal static string GetMaxModified(IInnovatorDatabase innovatorDatabase)
        {
            return "SELECT max(res.maxModon), 'PresentationConfiguration' from (" + GetSql(innovatorDatabase, false) + ") as res";
        }

        private static string GetSql(IInnovatorDatabase innovatorDatabase, bool useSqlHints = true)
        {
            string sqlHints = useSqlHints ? innovatorDatabase.GetIsolationLevelSqlHintsForCacheQueries(true) : string.Empty;
            // LEFT JOIN keeps configurations without sections; pcbs.modified_on is then NULL,
            // and the CASE takes the configuration's own date for
            // such a row. With sections, the row gets the newer of the two dates, e.g.
            // configuration day 2 and section day 5 give day 5.
            return "\r\nSELECT pc.name, pc.id, MAX(CASE WHEN pcbs.modified_on IS NULL OR pc.modified_on > pcbs.modified_on THEN pc.modified_on ELSE pcbs.modified_on END) maxModon\r\nFROM innovator.PresentationConfiguration AS pc " + sqlHints + "\r\nLEFT JOIN innovator.PresentationCommandBarSection AS pcbs " + sqlHints + " ON pcbs.source_id = pc.id\r\nGROUP BY pc.id, pc.name\r\n";
        }

        /// <summary>
        /// The ORDER BY is added only here, so the text GetSql returns can be nested inside
        /// GetMaxModified's FROM clause.
        /// </summary>
        internal static string GetSqlWithOrder(IInnovatorDatabase innovatorDatabase)
        {
            return GetSql(innovatorDatabase) + " ORDER BY pc.name ";
        }

        /// <summary>
        /// Null, because the SQL takes no parameters.
        /// </summary>
        internal static Aras.Server.Core.InnovatorDBCommandParameterCollection GetParams()
        {
            return null;
        }
    }
}
