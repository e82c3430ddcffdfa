/*
 * Caches, for each system event type, its enabled handlers in sort order. GetInstance runs one
 * joined query and fills a fixed-size array, which the indexer and Count expose. Each handler adds
 * its id, related id and source id to the item ids the entry depends on. Both the cache key and
 * the item type dependency carry RegionId.
 */
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.ObjectModel.Serialization.InnovatorDataSetReaders;
using System;
using System.Collections;
using System.Collections.Generic;

namespace Aras.Server.Core
{
  [Serializable]
  internal class SystemEventHandlersList : Aras.IOME.ICacheable
  {
    private readonly SystemEventHandlerInfo[] _list;

    internal const string RegionId = "E6437CC44F5D4AD7AA4158DF262E86DF";

    /// <summary>
    /// The array gets count + 1 slots. GetInstance passes RowsNumber - 1 when there are rows and -1
    /// when there are none, which gives lengths of RowsNumber and 0.
    /// </summary>
    private SystemEventHandlersList(int count)
    {
      _list = new SystemEventHandlerInfo[count + 1];
    }

    internal SystemEventHandlerInfo this[int index] => _list[index];

    /// <summary>
    /// Equals the number of handler rows loaded, since every slot is filled.
    /// </summary>
    internal int Count => _list.Length;

    internal static CacheItemTypeRegion GetItemTypeDependencies()
    {
      return new CacheItemTypeRegion(new[] { "SystemEvent", "SystemEventHandler" }, RegionId);
    }

    internal static ArrayList GetKey(string systemEvent)
    {
      var alKey = new ArrayList
      {
        "GetSystemEventHandlers",
        RegionId,
        systemEvent
      };
      return alKey;
    }

    internal static SystemEventHandlersList GetInstance(string systemEvent, IInnovatorDatabase connection)
    {
      // Joins each event to its handlers, keeps only enabled handlers of the given event type, and
      // orders them by sort_order.
      string sql = @"SELECT sysevh.ID, sysevh.source_id, sysevh.related_id FROM [SYSTEMEVENT] sysev " + connection.GetIsolationLevelSqlHintsForCacheQueries(true) + "INNER JOIN [SYSTEMEVENTHANDLER] sysevh " + connection.GetIsolationLevelSqlHintsForCacheQueries(true) + "        ON sysevh.SOURCE_ID = sysev.ID AND sysevh.IS_ENABLED = @enabled WHERE  sysev.EVENT_TYPE = @event_type ORDER  BY sysevh.SORT_ORDER ";

      var commandParameters = new InnovatorDBCommandParameterCollection()
      {
        { "@event_type", InnovatorDataType.text_, systemEvent },
        { "@enabled", InnovatorDataType.boolean_, "1" }
      };

      var rowset = connection.ExecuteSelectCommand(sql, commandParameters);
      // No matching handler yields an empty list, not null.
      if (rowset.Eof)
      {
        return new SystemEventHandlersList(-1);
      }

      var systemEventHandlersList = new SystemEventHandlersList(rowset.RowsNumber - 1);

      // Each pass reads the current row and then advances; for example, 3 rows fill slots 0, 1 and
      // 2.
      for (int i = 0; i < rowset.RowsNumber; i++)
      {
        systemEventHandlersList._list[i] = new SystemEventHandlerInfo(
          rowset.GetValue<string>("id"),
          rowset.GetValue<string>("source_id"),
          rowset.GetValue<string>("related_id"));

        rowset.MoveNext();
      }

      return systemEventHandlersList;
    }

    public string[] GetGuidsItemDependsOn()
    {
      // Three ids per handler, so 2 handlers give 6 entries, in the order id, related id, source
      // id.
      var list = new List<string>(3 * _list.Length);

      for (var i = 0; i < _list.Length; i++)
      {
        var handlerInfo = _list[i];
        list.Add(handlerInfo.Id);
        list.Add(handlerInfo.RelatedId);
        list.Add(handlerInfo.SourceId);
      }

      return list.ToArray();
    }

    /// <summary>
    /// Holds the three ids of one handler row.
    /// </summary>
    [Serializable]
    internal class SystemEventHandlerInfo
    {
      internal SystemEventHandlerInfo(string id, string sourceId, string relatedId)
      {
        Id = id;
        SourceId = sourceId;
        RelatedId = relatedId;
      }

      internal string Id { get; }

      internal string SourceId { get; }

      internal string RelatedId { get; }
    }
  }
}
