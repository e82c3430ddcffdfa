/*
 * Caches the text of one Revision row. GetInstance queries the row by id. GetKey and
 * GetItemTypeDependencies give the cache key and the Revision item type, and GetGuidsItemDependsOn
 * reports no item ids.
 */
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.ObjectModel.Serialization.InnovatorDataSetReaders;
using System;
using System.Collections;
using System.Text.RegularExpressions;

namespace Aras.Server.Core
{
  [Serializable]
  internal class RevisionInfo : Aras.IOME.ICacheable
  {
    public string Value;

    private Regex _varRedundantSpacesRegEx;

    private RevisionInfo(string revisionId, IInnovatorDatabase connection)
    {
      // NULLIF with the empty-string parameter filters out rows whose revision is empty, so such a
      // row reads the same as a missing one.
      var strSQL = @" SELECT revision " +
        @" FROM [REVISION]" + connection.GetIsolationLevelSqlHintsForCacheQueries(true) +
        @" WHERE id=@id AND NULLIF(revision,@str_empty) IS NOT NULL";
      var arrDBRSParameters = new InnovatorDBCommandParameterCollection
      {
        {
          "@id",
          InnovatorDataType.string_,
          revisionId
        },
        {
          "@str_empty",
          InnovatorDataType.string_,
          string.Empty
        }
      };

      var rsRevision = connection.ExecuteSelectCommand(strSQL, arrDBRSParameters);

      // Stays empty when no row matches.
      var strRevision = string.Empty;

      if (!rsRevision.Eof)
      {
        strRevision = rsRevision.GetValue<string>("revision") ?? string.Empty;
      }

      // Trims the text, then collapses each run of two or more spaces into one: "  B   2 " becomes
      // "B 2".
      Value = RedundantSpacesRegEx.Replace(strRevision.Trim(), " ");
    }

    /// <summary>
    /// The regex is built on first use and kept on the instance.
    /// </summary>
    private Regex RedundantSpacesRegEx => _varRedundantSpacesRegEx ?? (_varRedundantSpacesRegEx = new Regex(" {2,}", RegexOptions.Compiled));

    internal static CacheItemTypeRegion GetItemTypeDependencies()
    {
      return new CacheItemTypeRegion(new[] { "Revision" });
    }

    internal static ArrayList GetKey(string revisionId)
    {
      return new ArrayList(3)
      {
        "GetRevisionValue",
        revisionId
      };
    }

    internal static RevisionInfo GetInstance(string revisionId, IInnovatorDatabase connection)
    {
      return new RevisionInfo(revisionId, connection);
    }

    public string[] GetGuidsItemDependsOn()
    {
      return new string[0];
    }
  }
}
