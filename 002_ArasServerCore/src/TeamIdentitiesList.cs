/*
 * Caches a team's identities as a read-only list. GetInstance loads them with one query, in the
 * order the Team Identity item type defines. The entry depends on every value each identity
 * reports from GetGuidsItemDependsOn.
 */
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.ObjectModel.Serialization.InnovatorDataSetReaders;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Aras.Server.Core
{
  [Serializable]
  internal class TeamIdentitiesList : ReadOnlyCollection<TeamIdentityInfo>, Aras.IOME.ICacheable
  {
    internal TeamIdentitiesList(IList<TeamIdentityInfo> list)
      : base(list)
    {
    }

    internal static TeamIdentitiesList GetInstance(
      string sourceId,
      ICacheItemType cacheItemType,
      ICacheProperties cacheProperties,
      IErrorLookup errorLookup,
      IInnovatorDatabase connection)
    {
      // Used only to get the ORDER BY columns for the query.
      var teamIdentityItemType = cacheItemType.GetItemType(CriteriaType.Name, "Team Identity");

      // The LEFT JOIN returns one row with a null TEAM_IDENTITY_ID for a team that has no
      // identities, so an empty result means the team itself was not found.
      var sql = "SELECT t.[ID] AS TEAM_ID," +
        "        ti.[ID] AS TEAM_IDENTITY_ID," +
        "        ti.[TEAM_ROLE]," +
        "        ti.[RELATED_ID] FROM [TEAM] t " + connection.GetIsolationLevelSqlHintsForCacheQueries(true) +
        "       LEFT JOIN [TEAM_IDENTITY] ti" + connection.GetIsolationLevelSqlHintsForCacheQueries(true) +
        "         ON t.[ID] = ti.[SOURCE_ID] WHERE t.[ID] = @id ";

      // With no order columns, the SQL has no ORDER BY.
      IList<string> columnsToOrderBy = ItemTypeInfoModelExtensions.GetListOfColumnsToOrderBy(teamIdentityItemType, cacheProperties);
      if (columnsToOrderBy.Count > 0)
      {
        sql += " ORDER BY " + String.Join(",", columnsToOrderBy);
      }

      var queryParams = new InnovatorDBCommandParameterCollection();
      queryParams.Add("@id", InnovatorDataType.string_, sourceId);
      var rowset = connection.ExecuteSelectCommand(sql, queryParams);
      if (rowset.Eof)
      {
        // A missing team throws ItemNotFoundException for type Team with the given id.
        throw ItemNotFoundException.Create(errorLookup, new FailedItemDetails("Team", CriteriaType.Id, sourceId));
      }

      IList<TeamIdentityInfo> list;
      // Only the first row is checked: a null identity id there means the team has no identities.
      if (!rowset.IsNull("TEAM_IDENTITY_ID"))
      {
        // Example: a team with 3 identities gives 3 rows and 3 entries, each read from the current
        // row before MoveNext.
        list = new List<TeamIdentityInfo>(rowset.RowsNumber);
        for (int i = 0; i < rowset.RowsNumber; i++)
        {
          list.Add(new TeamIdentityInfo(
            rowset.GetValue<string>("TEAM_IDENTITY_ID"),
            rowset.GetValue<string>("TEAM_ROLE"),
            rowset.GetValue<string>("TEAM_ID"),
            rowset.GetValue<string>("RELATED_ID")));
          rowset.MoveNext();
        }
      }
      else
      {
        // A team without identities yields an empty list, not null.
        list = Enumerable.Empty<TeamIdentityInfo>().ToList();
      }

      return new TeamIdentitiesList(list);
    }

    internal static CacheItemTypeRegion GetItemTypeDependencies()
    {
      return new CacheItemTypeRegion(new[] { "Team", "Team Identity" });
    }

    internal static ArrayList GetKey(string sourceId)
    {
      return new ArrayList(3)
      {
        "GetTeamInfoFromCache",
        sourceId
      };
    }

    public string[] GetGuidsItemDependsOn()
    {
      // Each identity contributes its four values, so 2 identities give 8 entries; the capacity is
      // only an initial size.
      var list = new List<string>(Count * 3);
      for (int i = 0; i < Count; i++)
      {
        list.AddRange(this[i].GetGuidsItemDependsOn());
      }
      return list.ToArray();
    }
  }
}
