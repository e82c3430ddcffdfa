/*
 * Caches a vault's id, name and URL pattern, looked up by id. It also supplies a comparer that
 * treats two vaults as equal when their ids match, ignoring case.
 */
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.ObjectModel.Serialization.InnovatorDataSetReaders;
using System;
using System.Collections;
using System.Collections.Generic;

namespace Aras.Server.Core
{
  [Serializable]
  internal class VaultInfo : Aras.IOME.ICacheable
  {
    internal VaultInfo(string id, string name, string vaultUrlPattern)
    {
      Id = id;
      Name = name;
      VaultUrlPattern = vaultUrlPattern;
    }

    public string Id { get; }

    public string Name { get; }

    public string VaultUrlPattern { get; }

    internal static CacheItemTypeRegion GetItemTypeDependencies()
    {
      return new CacheItemTypeRegion(new[] { "Vault" });
    }

    internal static ArrayList GetKey(string id)
    {
      // The key is a fixed tag followed by the vault id.
      return new ArrayList(3)
      {
        "GetVaultInfo",
        id
      };
    }

    internal static VaultInfo GetInstance(string id, IInnovatorDatabase connection)
    {
      string sql = @"
SELECT ID, NAME, VAULT_URL_PATTERN
FROM [VAULT]" + connection.GetIsolationLevelSqlHintsForCacheQueries(true) + @"
WHERE id = @id";

      var parameterCollection = new InnovatorDBCommandParameterCollection();
      parameterCollection.Add("@id", InnovatorDataType.string_, id);

      var dataSet = connection.ExecuteSelectCommand(sql, parameterCollection);
      // Null columns become empty strings, and the id stored is the one read from the row.
      var vaultId = dataSet.GetValue<string>("id") ?? string.Empty;
      var name = dataSet.GetValue<string>("name") ?? string.Empty;
      var vaultUrlPattern = dataSet.GetValue<string>("vault_url_pattern") ?? string.Empty;
      return new VaultInfo(vaultId, name, vaultUrlPattern);
    }

    public string[] GetGuidsItemDependsOn()
    {
      return new[] { Id };
    }
  }

  /// <summary>
  /// Helper to compare VaultInfo instances.
  /// </summary>
  internal class VaultInfoEqualityComparer : IEqualityComparer<VaultInfo>
  {
    public int GetHashCode(VaultInfo vaultInfo)
    {
      // Hashes the id ignoring case, consistent with Equals, so ids that differ only in case share
      // a hash; a null id hashes to 0.
      return vaultInfo.Id == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(vaultInfo.Id);
    }

    public bool Equals(VaultInfo vaultInfo1, VaultInfo vaultInfo2)
    {
      // Ordinal and case-insensitive: "AB12" and "ab12" are equal.
      return vaultInfo1.Id.Equals(vaultInfo2.Id, StringComparison.OrdinalIgnoreCase);
    }
  }
}
