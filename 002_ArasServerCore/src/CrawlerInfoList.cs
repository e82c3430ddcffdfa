/*
 * Loads every row of the ES_CRAWLER table into an id-keyed dictionary of crawler records for the
 * cache. GetInstance runs one query on the caller's current connection and transaction. The ids
 * read are kept and reported as the entry's item dependencies. GetItemTypeDependencies and GetKey
 * share one id constant, which ties the entry to the ES_CRAWLER item type.
 */
namespace Aras.Server.Core
{
    using System.Collections;
    using System.Collections.Generic;
    using Microsoft.Data.SqlClient;
    using System.Linq;
    using Aras.Cryptography;
    using System.Security.Principal;
    using Aras.Server.Core.EnterpriseSearch;
    using Aras.Server.Core.Abstractions.Internal;
    using System.Data.Common;

    internal class CrawlerInfoList : Aras.IOME.ICacheable
    {
        public string[] GetGuidsItemDependsOn()
        {
            // Returns the ids captured at load time, in row order and including any duplicates,
            // not the dictionary keys.
            return _idsToUpdate;
        }

        internal static CacheItemTypeRegion GetItemTypeDependencies()
        {
            return new CacheItemTypeRegion(new[] { "ES_CRAWLER" }, CrawlerInfoCacheId);
        }

        internal static ArrayList GetKey()
        {
            return new ArrayList { "GetCrawlersInfoFromCache", CrawlerInfoCacheId };
        }

        private readonly Dictionary<string, CrawlerInfo> _byId;
        private readonly string[] _idsToUpdate;
        /// <summary>
        /// Shared by the cache key and the item-type region so both refer to the same cache entry.
        /// </summary>
        private const string CrawlerInfoCacheId = "321B1EF96FAB4E70B32ED582AB971EDE";

        // NOTE: CrawlerInfoList.GetInstance() can't return null..
        public IDictionary<string, CrawlerInfo> ById
        {
            get { return _byId; }
        }

        internal static CrawlerInfoList GetInstance(InnovatorDatabase connection)
        {
            return new CrawlerInfoList(connection);
        }

        private CrawlerInfoList(InnovatorDatabase connection)
        {
            _byId = new System.Collections.Generic.Dictionary<string, CrawlerInfo>();
            System.Collections.Generic.List<string> ids = new System.Collections.Generic.List<string>();
            // The connection supplies the isolation hints, which are appended after the table
            // name.
            string innSel = "SELECT [ID],[CRAWLER_AGENT],[CRAWLER_TYPE],[CRAWLER_PARAMETERS] FROM [ES_CRAWLER]" + connection.GetIsolationLevelSqlHintsForCacheQueries(true);
            using (SqlCommand cmd = new SqlCommand(innSel, connection.CurrentConnection, connection.CurrentTransaction))
            {
                using (SqlDataReader rs = cmd.ExecuteReader())
                {
                    while (rs.Read())
                    {
                        CrawlerInfo info = new CrawlerInfo(rs);
                        // On a duplicate ID the last row wins in the dictionary, but ids still
                        // records every occurrence; a null ID is stored under the empty-string
                        // key.
                        _byId[info.Id] = info;
                        ids.Add(info.Id);
                    }
                }
            }
            _idsToUpdate = ids.ToArray();
        }
    }
}
