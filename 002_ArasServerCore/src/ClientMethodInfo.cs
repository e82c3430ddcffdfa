/*
 * Caches one client-side method. GetInstance looks up the current JavaScript Method row with the
 * given id and builds the info from it, or returns null when there is no such row. GetKey and
 * GetItemTypeDependencies give the cache key and tie the entry to the Method item type. The entry
 * depends only on its own id.
 */
using Aras.IOME;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace Aras.Server.Core
{
    public class ClientMethodInfo : ICacheable
    {
        /// <summary>
        /// Reads the dataset's current row. method_type and method_code go through
        /// Convert.ToString, which turns DBNull or null into an empty string.
        /// </summary>
        private ClientMethodInfo(Aras.Server.Core.Abstractions.Internal.IInnovatorDataSet rs)
        {
            Id = rs.GetValue<string>("id");
            Name = rs.GetValue<string>("name");
            MethodType = Convert.ToString(rs["method_type"], CultureInfo.InvariantCulture);
            MethodCode = Convert.ToString(rs["method_code"], CultureInfo.InvariantCulture);
        }

        internal ClientMethodInfo(string id, string name, string methodType, string methodCode)
        {
            Id = id;
            Name = name;
            MethodType = methodType;
            MethodCode = methodCode;
        }

        public string Id { get; }
        public string Name { get; }
        public string MethodType { get; }
        public string MethodCode { get; }

        internal static CacheItemTypeRegion GetItemTypeDependencies()
        {
            return new CacheItemTypeRegion(new List<string> { "Method" });
        }

        internal static ArrayList GetKey(string id)
        {
            return new ArrayList(2) { "GetClientMethod", id };
        }

        internal static ClientMethodInfo GetInstance(string id, IInnovatorDatabase connection)
        {
            // Only a current JavaScript method matches, so the id of a TypeScript method or of a
            // non-current generation yields null.
            var sql = @"
SELECT [id], [name], [method_type], [method_code]
FROM [METHOD]" + connection.GetIsolationLevelSqlHintsForCacheQueries(true) + @"
WHERE [id] = @id AND [is_current] = 1 AND [method_type] = 'JavaScript' ";
            var parameters = new InnovatorDBCommandParameterCollection
            {
                { "@id", InnovatorDataType.item_, id }
            };
            var rs = connection.ExecuteSelectCommand(sql, parameters);
            // Built from the first row, or nothing when there is no row.
            if (rs.Eof)
            {
                return null;
            }
            return new ClientMethodInfo(rs);
        }

        public string[] GetGuidsItemDependsOn()
        {
            return new string[] { Id };
        }
    }
}
