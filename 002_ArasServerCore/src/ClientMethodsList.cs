/*
 * Caches all current JavaScript and TypeScript methods, read in one query and held in
 * ClientMethods. TypeScript rows carry no code: the query returns NULL for them, and
 * Convert.ToString turns that into an empty string. The entry depends on the id of each listed
 * method and is tied to the Method item type under a fixed region id.
 */
using Aras.IOME;
using Aras.Server.Core.Abstractions.Internal;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace Aras.Server.Core
{
    [Serializable]
    internal class ClientMethodsList : ICacheable
    {
        /// <summary>
        /// Used both as the region id and as the second part of the cache key.
        /// </summary>
        internal const string RegionId = "4B7B6E17656941A396AAB38CA7B916C7";

        /// <summary>
        /// Walks the dataset from its current row to the end, advancing with MoveNext. An empty
        /// result gives an empty list.
        /// </summary>
        private ClientMethodsList(IInnovatorDataSet rs)
        {
            while (!rs.Eof)
            {
                var id = Convert.ToString(rs["id"],CultureInfo.InvariantCulture);
                var name = Convert.ToString(rs["name"],CultureInfo.InvariantCulture);
                var methodType = Convert.ToString(rs["method_type"],CultureInfo.InvariantCulture);
                var methodCode = Convert.ToString(rs["method_code"],CultureInfo.InvariantCulture);
                ClientMethods.Add(new ClientMethodInfo(id, name, methodType, methodCode));
                rs.MoveNext();
            }
        }

        public List<ClientMethodInfo> ClientMethods { get; } = new List<ClientMethodInfo>();

        internal static CacheItemTypeRegion GetItemTypeDependencies()
        {
            return new CacheItemTypeRegion(["Method"], RegionId);
        }

        internal static ArrayList GetKey()
        {
            return ["GetClientMethods", RegionId];
        }

        internal static ClientMethodsList GetInstance(IInnovatorDatabase connection)
        {
            var sql = @"
SELECT [id], [name], [method_type],
CASE WHEN [method_type] = 'TypeScript' THEN NULL ELSE [method_code] END [method_code]
FROM [METHOD]" + connection.GetIsolationLevelSqlHintsForCacheQueries(true) + @"
WHERE [is_current] = 1 AND ([method_type] = 'JavaScript' OR [method_type] = 'TypeScript') ";
            var parameters = new InnovatorDBCommandParameterCollection();
            var rs = connection.ExecuteSelectCommand(sql, parameters);
            return new ClientMethodsList(rs);
        }

        /// <summary>
        /// Returns one id per method, in query order; an empty list gives an empty array.
        /// </summary>
        public string[] GetGuidsItemDependsOn()
        {
            var result = new string[ClientMethods.Count];
            for (var i = 0; i < ClientMethods.Count; i++)
            {
                result[i] = ClientMethods[i].Id;
            }

            return result;
        }
    }
}
