/*
 * Loads one effs_scope row for the cache and keeps it as a pair of its id and builder method id.
 * GetInstance reads the row, GetKey gives the cache key, GetItemTypeDependencies ties the entry to
 * the effs_scope item type, and GetGuidsItemDependsOn names the scope's own id as its dependency.
 */
namespace Aras.Server.Core
{
    using System;
    using System.Collections;
    using Aras.Server.Core.Abstractions.Internal;

    /// <summary>
    /// Cached effectivity services scope (effs_scope item): the id of the method that builds the
    /// scope.
    /// </summary>
    [Serializable]
    internal class EffectivityServicesScopeInfo : Aras.IOME.ICacheable
    {
        private EffectivityServicesScopeInfo(string id, string builderMethodId)
        {
            Id = id;
            BuilderMethodId = builderMethodId;
        }

        internal string Id { get; }

        internal string BuilderMethodId { get; }

        internal static CacheItemTypeRegion GetItemTypeDependencies()
        {
            return new CacheItemTypeRegion(new[] { "effs_scope" });
        }

        internal static ArrayList GetKey(string effsScopeId)
        {
            // The key joins a fixed text with the scope id, so each scope id has its own cache
            // entry.
            return new ArrayList(3) { "GetEffectivityServicesScopeFromCache", effsScopeId };
        }

        /// <summary>
        /// Returns null when there is no scope with the id.
        /// </summary>
        internal static EffectivityServicesScopeInfo GetInstance(string effsScopeId, IInnovatorDatabase connection)
        {
            // The table name comes from the connection, and the isolation hints are the ones the
            // connection gives for cache queries.
            string innSel = @"
                SELECT [id], [builder_method]
                FROM " + connection.GetTableName("effs_scope") + " " + connection.GetIsolationLevelSqlHintsForCacheQueries(true) + @"
                WHERE [id] = @id ";
            var innSelParams = new InnovatorDBCommandParameterCollection();
            innSelParams.Add("@id", InnovatorDataType.item_, effsScopeId);
            var rows = connection.ExecuteSelectCommand(innSel, innSelParams);
            // Eof is true when no row matched the id.
            if (rows.Eof)
            {
                return null;
            }

            // Only the current row of the result is read.
            return new EffectivityServicesScopeInfo(rows.GetValue<string>("id"), rows.GetValue<string>("builder_method"));
        }

        public string[] GetGuidsItemDependsOn()
        {
            return new[] { Id };
        }
    }
}
