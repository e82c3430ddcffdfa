/*
 * Manual versioning: an update never makes a new version by itself, and property floating uses
 * only the default clause with the caller's joins. Locking, new-item flags and the rest come from
 * the base class.
 */
using Aras.Server.Core.Abstractions.Internal;
using System.Xml;

namespace Aras.Server.Core
{
  internal class ManualVersioningDiscipline : VersioningDiscipline
  {
    internal override bool DoVersionOnUpdate(
      UpdatedItemInfoFromDb updatableItemInfo,
      XmlElement item)
    {
      return false;
    }

    internal override SqlFloatStatement GetSqlClauseToFloatViaSQL(
      ICacheItemType cacheItemType,
      ICacheLifecycle cacheLifecycle,
      ICacheRelationshipType cacheRelationshipType,
      IDatabase db,
      IErrorLookup errorLookup,
      ItemTypeInfo itemType,
      string joins,
      InnovatorDBCommandParameterCollection pars,
      FloatMode floatMode)
    {
      return new SqlFloatStatement(SqlFloatStatement.GetDefaultClause(floatMode), joins);
    }
  }
}
