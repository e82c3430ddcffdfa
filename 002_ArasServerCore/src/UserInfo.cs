/*
 * Caches a user's id, login name, logon flag and keyed name. GetInstance selects the User row by
 * id, the private constructor reads it, and the entry depends only on the user's id.
 */
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.ObjectModel.Serialization.InnovatorDataSetReaders;
using System;
using System.Collections;

namespace Aras.Server.Core
{
  [Serializable]
  public partial class UserInfo : Aras.IOME.ICacheable
  {
    public string Id { get; }

    public string LoginName { get; }

    public bool LogOnEnabled { get; }

    public string KeyedName { get; }

    internal UserInfo(string id, string loginName, bool logOnEnabled, string keyedName)
    {
      Id = id;
      LoginName = loginName;
      LogOnEnabled = logOnEnabled;
      // A null keyed name is stored as an empty string, while the other values are kept as given.
      KeyedName = keyedName ?? string.Empty;
    }

    /// <summary>
    /// Reads the current row; logon_enabled counts as enabled only when it is "1".
    /// </summary>
    private UserInfo(IInnovatorDataSet data)
      : this(
        data.GetValue<string>("id"),
        data.GetValue<string>("login_name"),
        string.Equals(Convert.ToString(data["logon_enabled", "0"], System.Globalization.CultureInfo.InvariantCulture), "1", StringComparison.Ordinal),
        data.GetValue<string>("keyed_name"))
    {
    }

    public string[] GetGuidsItemDependsOn()
    {
      return new[] { Id };
    }

    internal static CacheItemTypeRegion GetItemTypeDependencies()
    {
      return new CacheItemTypeRegion(new[] { "User" });
    }

    internal static ArrayList GetKey(string id)
    {
      // The key is a fixed tag followed by the user id.
      return new ArrayList(2)
      {
        "GetUserInfoFromCache",
        id
      };
    }

    internal static UserInfo GetInstance(string id, IInnovatorDatabase connection)
    {
      // The private constructor reads exactly these four columns.
      string sql = @"
SELECT id, logon_enabled, login_name, keyed_name
FROM [User] " + connection.GetIsolationLevelSqlHintsForCacheQueries(true) + @"
WHERE [id] = @id ";

      var parameterCollection = new InnovatorDBCommandParameterCollection();

      parameterCollection.Add("@id", InnovatorDataType.string_, id);

      // The instance is built from the current row of the result.
      return new UserInfo(connection.ExecuteSelectCommand(sql, parameterCollection));
    }
  }
}
