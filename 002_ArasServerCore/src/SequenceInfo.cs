/*
 * Caches a Sequence's keyed name by id. GetInstance selects the row, the private constructor reads
 * it, and the entry reports that row's id as the item it depends on.
 */
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.ObjectModel.Serialization.InnovatorDataSetReaders;
using System;
using System.Collections;

namespace Aras.Server.Core
{
  [Serializable]
  internal class SequenceInfo : Aras.IOME.ICacheable
  {
    private readonly string _id;

    private SequenceInfo(IInnovatorDataSet data)
    {
      // A null id or keyed_name becomes an empty string, so GetGuidsItemDependsOn never returns a
      // null id.
      _id = data.GetValue<string>("id") ?? string.Empty;
      KeyedName = data.GetValue<string>("keyed_name") ?? string.Empty;
    }

    internal string KeyedName { get; }

    internal static CacheItemTypeRegion GetItemTypeDependencies()
    {
      return new CacheItemTypeRegion(new[] { "Sequence" });
    }

    /// <summary>
    /// The key is a fixed tag followed by the sequence id.
    /// </summary>
    internal static ArrayList GetKey(string id)
    {
      return new ArrayList(3)
      {
        "GetSequenceInfo",
        id
      };
    }

    internal static SequenceInfo GetInstance(string id, IInnovatorDatabase connection)
    {
      string sql = @"
SELECT [id], [name], [keyed_name]
FROM [SEQUENCE] " + connection.GetIsolationLevelSqlHintsForCacheQueries(true) + @"
WHERE [id] = @id ";

      var parameterCollection = new InnovatorDBCommandParameterCollection();

      parameterCollection.Add("@id", InnovatorDataType.string_, id);

      // The constructor reads the current row of the result.
      return new SequenceInfo(connection.ExecuteSelectCommand(sql, parameterCollection));
    }

    public string[] GetGuidsItemDependsOn()
    {
      return new[] { _id };
    }
  }
}
