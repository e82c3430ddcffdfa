/*
 * Loads the Alias rows that have both a source and a related id into two lookup tables, one keyed
 * by source id and one keyed by related id, so callers can find aliases from either end.
 * GetInstance creates the object and runs Initialization on it, which fills both tables and then
 * wraps each list as read-only. As an ICacheable entry it reports the ids of the loaded rows as
 * its dependencies. The static GetKey and GetItemTypeDependencies give its cache key and tie it to
 * the Alias item type.
 */
using Aras.IOME;
using Microsoft.Data.SqlClient;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace Aras.Server.Core;

internal class AliasesInfo : ICacheable
{
    /// <summary>
    /// Used in both GetKey and GetItemTypeDependencies, so the key and the Alias region carry the
    /// same id.
    /// </summary>
    private const string AliasesCacheId = "F32A05C80DA94B67A89A1D72D9B025C2";
    private readonly Dictionary<string, IList<AliasInfo>> _bySourceId;
    private readonly Dictionary<string, IList<AliasInfo>> _byRelatedId;
    /// <summary>
    /// Ids of the rows kept by Initialization; GetGuidsItemDependsOn returns null until
    /// Initialization has run.
    /// </summary>
    private string[] _idsToUpdate;

    public IDictionary<string, IList<AliasInfo>> BySourceId => _bySourceId;
    public IDictionary<string, IList<AliasInfo>> ByRelatedId => _byRelatedId;

    public string[] GetGuidsItemDependsOn()
    {
        return _idsToUpdate;
    }

    internal static CacheItemTypeRegion GetItemTypeDependencies()
    {
        return new CacheItemTypeRegion(["Alias"], AliasesCacheId);
    }

    internal static ArrayList GetKey()
    {
        return ["AliasesInfo", AliasesCacheId];
    }

    internal AliasesInfo()
    {
        _bySourceId = new Dictionary<string, IList<AliasInfo>>();
        _byRelatedId = new Dictionary<string, IList<AliasInfo>>();
    }

    internal static AliasesInfo GetInstance(InnovatorDatabase connection)
    {
        var result = new AliasesInfo();
        result.Initialization(connection);

        return result;
    }

    internal void Initialization(InnovatorDatabase connection)
    {
        var idsToUpdate = new List<string>();

        // The isolation hints from the connection follow FROM [ALIAS], and the command runs on the
        // connection's current connection and transaction.
        using (var command = new SqlCommand(@"
SELECT id, source_id, related_id, from_date, end_date
FROM [ALIAS]" + connection.GetIsolationLevelSqlHintsForCacheQueries(true), connection.CurrentConnection,
                   connection.CurrentTransaction))
        using (var reader = ExecuteReader(command))
        {
            while (reader.Read())
            {
                var id = (string)reader["id"];
                // DBNull columns become null here, and the check below then filters them out.
                var sourceId = reader["source_id"] is not DBNull ? (string)reader["source_id"] : null;
                var relatedId = reader["related_id"] is not DBNull ? (string)reader["related_id"] : null;
                var fromDate = reader["from_date"] is not DBNull ? (DateTime?)reader["from_date"] : null;
                var toDate = reader["end_date"] is not DBNull ? (DateTime?)reader["end_date"] : null;

                // A row with a null, empty or whitespace source or related id is neither indexed
                // nor listed in _idsToUpdate.
                if (!string.IsNullOrWhiteSpace(sourceId) && !string.IsNullOrWhiteSpace(relatedId))
                {
                    // The same AliasInfo instance goes into both tables.
                    var aliasInfo = new AliasInfo(id, sourceId, relatedId, fromDate, toDate);

                    if (!_bySourceId.TryGetValue(sourceId, out var bySourceAliases))
                    {
                        // The list is created the first time a key is seen; later rows with that
                        // key append to it.
                        _bySourceId[sourceId] = bySourceAliases = [];
                    }

                    bySourceAliases.Add(aliasInfo);

                    if (!_byRelatedId.TryGetValue(relatedId, out var byRelatedAliases))
                    {
                        _byRelatedId[relatedId] = byRelatedAliases = [];
                    }

                    byRelatedAliases.Add(aliasInfo);
                    idsToUpdate.Add(id);
                }
            }
        }

        _idsToUpdate = idsToUpdate.ToArray();
        // Iterates over a copy of the keys while the values are replaced, so that each List is
        // swapped for a read-only wrapper that callers of BySourceId and ByRelatedId cannot add
        // to.
        foreach (var key in _bySourceId.Keys.ToList())
        {
            _bySourceId[key] = (_bySourceId[key] as List<AliasInfo>)?.AsReadOnly();
        }

        foreach (var key in _byRelatedId.Keys.ToList())
        {
            _byRelatedId[key] = (_byRelatedId[key] as List<AliasInfo>)?.AsReadOnly();
        }
    }

    /// <summary>
    /// Virtual, so a derived class can change how rows are read; it returns null when command is
    /// null.
    /// </summary>
    internal virtual IDataReader ExecuteReader(System.Data.Common.DbCommand command)
    {
        return command?.ExecuteReader();
    }
}
