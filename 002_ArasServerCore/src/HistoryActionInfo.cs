/*
 * Loads one History Action row by id and keeps its comment text for cached lookups. GetInstance
 * runs a parameterized select on HISTORY_ACTION and wraps the current row. The cache key holds the
 * id, and the dependency names only the "History Action" item type, with no region id.
 * GetGuidsItemDependsOn returns the id read from the row, so a change to that action invalidates
 * the entry.
 */
using Aras.IOME;
using Aras.Server.Core.Abstractions.Internal;
using System;
using System.Collections;

#pragma warning disable NS0001

namespace Aras.Server.Core
{
    #region . Classes.

    [Serializable]           
    internal class HistoryActionInfo: ICacheable
    {
        #region . Constructors .

        private readonly string _id;
        private HistoryActionInfo(IInnovatorDataSet rs)
        {
            // A null id column becomes an empty string.
            _id = rs.GetValue<string>("id") ?? string.Empty;
            // A null comment_text is stored as an empty string, so callers never receive null.
            CommentText = rs.GetValue<string>("comment_text") ?? string.Empty;
        }
        #endregion

        #region . Fields .
        internal string CommentText { get; }
        #endregion

        #region . Methods .
        internal static CacheItemTypeRegion GetItemTypeDependencies()
        {
            return new CacheItemTypeRegion(new[]
            { 
                "History Action"
            });
        }

        /// <summary>
        /// Each id gets its own cache entry, for example "GetHistoryActionInfo" plus the id.
        /// </summary>
        internal static ArrayList GetKey(string id)
        {
            return new ArrayList(3)
            {
                "GetHistoryActionInfo",
                id
            };
        }

        internal static HistoryActionInfo GetInstance(string id, IInnovatorDatabase connection)
        {
            string SQL = @"
SELECT [id], [name], [comment_text], [is_internal]
FROM [HISTORY_ACTION] " + connection.GetIsolationLevelSqlHintsForCacheQueries() + @"
WHERE [id] = @id ";

            // Collects the single @id parameter for the select.
            var parameters = new InnovatorDBCommandParameterCollection();
            // The id is passed with InnovatorDataType.undefined rather than string_.
            parameters.Add("@id", InnovatorDataType.undefined, id);

            var rs = connection.ExecuteSelectCommand(SQL, parameters);

            return new HistoryActionInfo(rs);
        }

        /// <summary>
        /// Expose list of item ids, this item is dependent on
        /// </summary>
        /// <returns>Related ids</returns>
        /// <remarks>Implementation of ICacheable interface</remarks>
        public string[] GetGuidsItemDependsOn()
        {
            // Returns a one-element array with the id that was read from the row.
            return new string[]{_id};
        }

        #endregion
    }
}
#endregion
