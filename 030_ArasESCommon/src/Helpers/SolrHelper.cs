using System;

namespace Aras.ES.Common.Helpers
{
  /// <summary>
  /// Names of index fields: the index takes no dash in a field name.
  /// </summary>
  public static class SolrHelper
  {
    /// <summary>
    /// Every "xp-" of an xProperty name becomes "xp___", e.g. "xp-weight" gives "xp___weight".
    /// </summary>
    public static string EscapeXPropertyNameDashSymbol(string name)
    {
      Utils.ThrowIfNull(name, "name");
      return name.Replace("xp-", "xp___");
    }
  }
}
