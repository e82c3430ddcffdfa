using System;
using Aras.IOME;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using Aras.Server.Core.DBClasses;
using System.Linq;

#pragma warning disable NS0001

namespace Aras.Server.Core
{
    #region . Classes .

    /// <summary>
    /// Cached map of every Identity row by id and by name; any identity change drops the whole
    /// entry.
    /// </summary>
    internal class IdentitiesInfo : ICacheable
    {
        #region . Fields .

        private readonly Dictionary<string, IdentityInfo> _byId;
        private readonly Dictionary<string, IdentityInfo> _byName;
        private const string IdentitiesInfoCacheId = "8E293053931D4866A729E882C56204C8";
        private readonly string[] _idsToUpdate;

        public IDictionary<string, IdentityInfo> ById
        {
            get { return _byId; }
        }

        public IDictionary<string, IdentityInfo> ByName
        {
            get { return _byName; }
        }
        #endregion

        #region . Methods .

        public string[] GetGuidsItemDependsOn()
        {
            return _idsToUpdate;
        }


        /// <summary>
        /// Expose all item types and region id this object depends on.
        /// This method is used to determine what changes can lead to stale data in this object
        /// <remarks>Implementation of ICacheable interface</remarks>
        /// </summary>
        internal static CacheItemTypeRegion GetItemTypeDependencies()
        {
            return new CacheItemTypeRegion(new[] { "Identity" }, IdentitiesInfoCacheId);
        }

        /// <summary>
        /// Get cache key. It is same for all item versions.
        /// </summary>
        /// <returns>Key which identified IdentitiesInfo object in cache</returns>
        internal static ArrayList GetKey()
        {
            return new ArrayList
            {
                "GetIdentityInfo",
                IdentitiesInfoCacheId // IdentitiesInfoCacheId to make sure cache items are removed on KillCache
            };
        }

        #endregion

        #region . Constructors .

        internal static IdentitiesInfo GetInstance(InnovatorDatabase connection)
        {
            return new IdentitiesInfo(connection);
        }

        private IdentitiesInfo(InnovatorDatabase connection)
        {
            _byId = new Dictionary<string, IdentityInfo>();
            _byName = new Dictionary<string, IdentityInfo>();
            List<String> ids = new List<string>();
            // Runs on the current connection and transaction, so it sees that transaction's
            // uncommitted rows.
            using (SqlCommand cmd = new SqlCommand(@"
SELECT id, name, keyed_name, is_alias, classification
FROM [IDENTITY]" + connection.GetIsolationLevelSqlHintsForCacheQueries(), connection.CurrentConnection, connection.CurrentTransaction))
            {
                using (SqlDataReader rs = cmd.ExecuteReader())
                {
                    while (rs.Read())
                    {
                        IdentityInfo identity = new IdentityInfo(rs);
                        _byId[identity.Id] = identity;
                        // Names are not forced unique here; with duplicates, the last row read
                        // wins in ByName.
                        _byName[identity.Name] = identity;
                        ids.Add(identity.Id);
                    }
                }
            }
            this._idsToUpdate = ids.ToArray();
        }

        #endregion

    }

    #endregion
}
