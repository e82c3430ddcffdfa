/*
 * Keeps one cache segment in step through a row in the SQL Server [innovator].[VARIABLE] table.
 * Cached items get a policy whose query reads that row, and each Invalidate overload first drops
 * local entries and then rewrites the same row. Both the read and the update use the variable name
 * built from the segment type. Any database other than InnovatorSQLServerDatabase makes these
 * members throw NotImplementedException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Caching;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    internal class DatabaseDependencyHttpRuntimeCacheInvalidationBroker : BaseHttpRuntimeCacheInvalidationBroker
    {
        /// <summary>
        /// The name is "TrackCacheVersion_" followed by the segment type, so each segment type gets
        /// its own variable row.
        /// </summary>
        internal string GetInvalidationVariableName()
        {
            return string.Format(CultureInfo.InvariantCulture, "TrackCacheVersion_{0}", CacheSegmentType);
        }

        internal DatabaseDependencyHttpRuntimeCacheInvalidationBroker(ICacheManager cacheManager, CacheSegmentType cacheSegmentType, IDatabase database)
            : base(cacheManager, cacheSegmentType, database)
        {
        }

        public override void Invalidate(string typeName, List<string> idlist)
        {
            RemoveFromCache(typeName, idlist);
            // Local entries are removed before the database row is touched.
            InvalidateDatabaseSyncVariable();
        }

        public override void Invalidate()
        {
            ClearCache();
            InvalidateDatabaseSyncVariable();
        }

        private void InvalidateDatabaseSyncVariable()
        {
            if (Database.InnDatabase is InnovatorSQLServerDatabase dbInCache)
            {
                InnovatorDBCommandParameterCollection parameters = new InnovatorDBCommandParameterCollection();
                parameters.Add(new InnovatorDBCommandParameter("@varName", InnovatorDataType.string_, GetInvalidationVariableName()));
                // SET [VALUE] = [VALUE] leaves the stored value unchanged and only rewrites the
                // row that GetCacheDependency's query reads.
                dbInCache.ClearCacheByDependency("UPDATE [innovator].[VARIABLE] SET [VALUE] = [VALUE] WHERE [NAME] = @varName", parameters);
            }
            else
            {
                throw new NotImplementedException();
            }
        }
        public override CacheItemPolicy GetCacheDependency()
        {
            if (Database.InnDatabase is InnovatorSQLServerDatabase dbInCache)
            {
                InnovatorDBCommandParameterCollection parameters = new InnovatorDBCommandParameterCollection();
                parameters.Add(new InnovatorDBCommandParameter("@varName", InnovatorDataType.string_, GetInvalidationVariableName()));
                // The policy watches the same row by name that InvalidateDatabaseSyncVariable
                // updates.
                return dbInCache.GetCacheDependency("SELECT [VALUE] FROM [innovator].[VARIABLE] WHERE [NAME] = @varName", parameters);
            }
            else
            {
                throw new NotImplementedException();
            }
        }
    }
}
