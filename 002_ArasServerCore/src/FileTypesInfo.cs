using System;
using Aras.IOME;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;

#pragma warning disable NS0001

namespace Aras.Server.Core
{
    /// <summary>
    /// A class to stash information about filetypes.
    /// </summary>
    #region . Classes .

    [Serializable]
    internal class FileTypeInfo
    {
        #region .  Constructors .

        public string Id { get; private set; }
        public string Extension { get; private set; }

        public FileTypeInfo(SqlDataReader rs)
        {
            // DBNull becomes an empty string, so Id and Extension are never null.
            Id = rs["ID"] is System.DBNull ? string.Empty : (string)rs["ID"];
            Extension = rs["EXTENSION"] is System.DBNull ? string.Empty : (string)rs["EXTENSION"];
        }
        #endregion
    }

    #endregion

    #region .  Classes .

    /// <summary>
    /// Cached map of every FILETYPE row by id; all row ids are dependencies, so any file type
    /// change drops the map.
    /// </summary>
    internal class FileTypesInfo : ICacheable
    {
        #region . Fields .

        private readonly Dictionary<string, FileTypeInfo> _byId;
        private readonly string[] _idsToUpdate;
        private const string FileTypesInfoCacheId = "0BE7CCEB005348E6917672C4621947EA";

        #endregion

        public IDictionary<string, FileTypeInfo> ById
        {
            get { return _byId; }
        }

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
            return new CacheItemTypeRegion(new[] { "FileType" }, FileTypesInfoCacheId);
        }

        /// <summary>
        /// Get cache key. It is same for all item versions.
        /// </summary>
        /// <returns>Key which identified FileTypesInfo object in cache</returns>
        internal static ArrayList GetKey()
        {
            return new ArrayList
            {
                "GetFileTypeInfoFromCache",
                FileTypesInfoCacheId // FileTypesInfoCacheId to make sure cache items are removed on KillCache
            };
        }

        #endregion

        #region . Constructors .

        internal static FileTypesInfo GetInstance(InnovatorDatabase connection)
        {
            return new FileTypesInfo(connection);
        }

        private FileTypesInfo(InnovatorDatabase connection)
        {
            _byId = new Dictionary<string, FileTypeInfo>();
            List<String> ids = new List<string>();

            // The command runs on the current connection and transaction, so it sees uncommitted
            // changes made by that transaction.
            using (SqlCommand cmd = new SqlCommand("SELECT [ID], [EXTENSION] FROM [FILETYPE] " + connection.GetIsolationLevelSqlHintsForCacheQueries(), connection.CurrentConnection, connection.CurrentTransaction))
            {
                using (SqlDataReader rs = cmd.ExecuteReader())
                {
                    while (rs.Read())
                    {
                        FileTypeInfo fileTypeInfo = new FileTypeInfo(rs);
                        // Indexer assignment lets a later duplicate id replace the earlier entry
                        // instead of throwing; the id list still keeps both.
                        _byId[fileTypeInfo.Id] = fileTypeInfo;
                        ids.Add(fileTypeInfo.Id);
                    }
                }
            }
            this._idsToUpdate = ids.ToArray();
        }

        #endregion
    }
}
#endregion
