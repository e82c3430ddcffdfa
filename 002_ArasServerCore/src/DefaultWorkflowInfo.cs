using System.Collections;

using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    /// <summary>
    /// Cached default workflow for one item type id; Value holds the workflow id and Id holds the
    /// Allowed Workflow relationship row.
    /// </summary>
    [System.Serializable()]
    internal class DefaultWorkflowInfo : Aras.IOME.ICacheable
    {
        internal string Value { get; set; }

        internal string Id { get; set; }

        internal static CacheItemTypeRegion GetItemTypeDependencies()
        {
            return new CacheItemTypeRegion(new string[] { "Allowed Workflow" });
        }

        internal static ArrayList GetKey(string id)
        {
            // The capacity of 4 is only a hint; the key has two elements.
            return new ArrayList(4)
            {
                "GetAllowedWorkflowFromCache",
                id
            };
        }

        internal static DefaultWorkflowInfo GetInstance(string id, IInnovatorDatabase connection)
        {
            string allowedQuery =
                " SELECT [RELATED_ID]  , [ID]  FROM [ALLOWED_WORKFLOW]" + connection.GetIsolationLevelSqlHintsForCacheQueries(true) +
                " WHERE [SOURCE_ID] = @id AND [IS_DEFAULT] = @is_default";

            var parameters = new InnovatorDBCommandParameterCollection
            {
                {"@id", InnovatorDataType.DbtGuid, id},
                {"@is_default", InnovatorDataType.DbtBoolean, "1"}
            };


            var rows = connection.ExecuteSelectCommand(allowedQuery, parameters);
            // When there is no default, Value is empty and Id stays null.
            if (rows.Eof)
            {
                return new DefaultWorkflowInfo
                {
                    Value = string.Empty
                };
            }

            // Only the first matching row is read, so if several rows are marked default, which
            // one wins depends on row order.
            return new DefaultWorkflowInfo
            {
                Value = rows.GetValue<string>("related_id") ?? string.Empty,
                Id = rows.GetValue<string>("id") ?? string.Empty
            };

        }

        public string[] GetGuidsItemDependsOn()
        {
            // Invalidation follows the relationship row. When there is no default, this returns an
            // array holding null.
            return new[] { this.Id };
        }
    }
}
