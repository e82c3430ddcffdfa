/*
 * Carries an identity's id, names and classification flags, built either from a data record row or
 * from values passed in directly. Both constructors are internal, so only this assembly can create
 * instances, and every property is read-only after construction.
 */
using System;
using System.Data;

namespace Aras.Server.Core
{
  [Serializable]
  public class IdentityInfo
  {
    private readonly string _classification;

    internal IdentityInfo(IDataRecord rs)
    {
      Id = rs["id"] is DBNull ? string.Empty : (string)rs["id"];
      Name = rs["name"] is DBNull ? string.Empty : (string)rs["name"];
      KeyedName = rs["keyed_name"] is DBNull ? string.Empty : (string)rs["keyed_name"];
      // A database null becomes an empty string or false, and alias is true only when the column
      // holds exactly the string "1".
      IsAlias = !(rs["is_alias"] is DBNull) && (string)rs["is_alias"] == "1";

      _classification = rs["classification"] is DBNull ? string.Empty : (string)rs["classification"];
      IsSystem = string.Equals(_classification, "System", StringComparison.Ordinal);
      // Team is true for a "Team" classification, or for a System identity whose name is exactly
      // "Team"; all comparisons are case-sensitive.
      IsTeam = string.Equals(_classification, "Team", StringComparison.Ordinal)
        || (IsSystem
            && string.Equals(Name, "Team", StringComparison.Ordinal));
    }

    /// <summary>
    /// The flags are stored as given and are not derived from the classification.
    /// </summary>
    internal IdentityInfo(
      string id,
      string name,
      string keyedName,
      string classification,
      bool isSystem,
      bool isAlias,
      bool isTeam)
    {
      _classification = classification;

      Id = id;
      Name = name;
      KeyedName = keyedName;
      IsSystem = isSystem;
      IsAlias = isAlias;
      IsTeam = isTeam;
    }

    public string Id { get; }
    public string Name { get; }

    internal string KeyedName { get; }
    internal bool IsSystem { get; }
    internal bool IsAlias { get; }
    internal bool IsTeam { get; }
  }
}
