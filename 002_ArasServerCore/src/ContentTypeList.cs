/*
 * Caches the id and linked item type id of every row in CMF_CONTENTTYPE as a list of
 * ContentTypeMetaInfo. GetInstance calls the private constructor, which runs one unfiltered select
 * with isolation hints. For each row it adds one entry and records the id in _idsToUpdate for
 * GetGuidsItemDependsOn. GetKey has no per-item part, since a single list covers all content
 * types.
 */
namespace Aras.Server.Core
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using Aras.Server.Core.Abstractions.Internal;

    internal class ContentTypeList : Aras.IOME.ICacheable
    {
        /// <summary>
        /// One id per content type row, in the order the rows were read.
        /// </summary>
        private readonly List<string> _idsToUpdate;
        private const string ContentTypeCacheId = "F867B68EB1A04308A1B8B920038DFE0E";

		public string[] GetGuidsItemDependsOn()
		{
			return _idsToUpdate.ToArray();
		}
        /// <summary>
        /// Only changes to cmf_ContentType items invalidate this entry through the region; the
        /// individual ids come from GetGuidsItemDependsOn.
        /// </summary>
        internal static CacheItemTypeRegion GetItemTypeDependencies()
        {
            return new CacheItemTypeRegion(
                new[] { "cmf_ContentType" },
                ContentTypeCacheId);
        }

        internal static ContentTypeList GetInstance(IInnovatorDatabase iInnovatorDatabase)
        {
            return new ContentTypeList(iInnovatorDatabase);
        }

		/// <summary>
		/// Initialised at declaration, so it already exists when the constructor body appends to
		/// it; with no rows it stays empty.
		/// </summary>
		public List<ContentTypeMetaInfo> ContentTypeInfoList = new List<ContentTypeMetaInfo>();
        private ContentTypeList(IInnovatorDatabase connection)
        {
            _idsToUpdate = new List<string>();
			
            IInnovatorDataSet sqlData = GetContentTypes(connection);

            while (!sqlData.Eof)
            {
                string id = (string)sqlData["ID"];
                string linkedItemTypeId = (string)sqlData["LINKED_ITEM_TYPE"];
				
				ContentTypeMetaInfo metaInfo = new ContentTypeMetaInfo();
				metaInfo.Id = id;
				metaInfo.LinkedItemTypeId = linkedItemTypeId;
				
				ContentTypeInfoList.Add(metaInfo);
				_idsToUpdate.Add(id);
                sqlData.MoveNext();
            }

        }

        private static IInnovatorDataSet GetContentTypes(IInnovatorDatabase connection)
        {
            // Isolation hints follow the table name directly, and there is no WHERE clause.
            string queryStr = @"SELECT 
[ID],
[LINKED_ITEM_TYPE]
FROM [CMF_CONTENTTYPE]" + connection.GetIsolationLevelSqlHintsForCacheQueries(true);

            // An empty collection is passed because the query has no placeholders.
            InnovatorDBCommandParameterCollection parameters = new InnovatorDBCommandParameterCollection
            {
            };

            return connection.ExecuteSelectCommand(queryStr, parameters);
        }

        internal static ArrayList GetKey()
        {
            return new ArrayList
            {
                "ContentTypeList",
                ContentTypeCacheId
            };
        }
    }
}
