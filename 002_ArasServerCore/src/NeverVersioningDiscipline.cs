/*
 * Behavior for item types that are not versionable: updates never version, floating uses the
 * default clause with the caller's joins, promotion adds no release or effective date columns, and
 * AreAllowedForVersion refuses any set of items, even an empty one.
 */
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Lifecycle.Abstractions.Internal;
using System.Collections.Generic;
using System.Xml;

namespace Aras.Server.Core
{
  internal class NeverVersioningDiscipline : VersioningDiscipline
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

    internal override string GetSqlToSetVersionPropertiesOnPromote(
      LifeCycleStateInfo lifeCycleState,
      SetItemStateInstructions instructions,
      IInnovatorDatabase connection,
      InnovatorDBCommandParameterCollection sqlParams)
    {
      // An empty fragment means promotion adds no SET columns here.
      return string.Empty;
    }

    internal override bool AreAllowedForVersion(
      IEnumerable<UpdatedItemInfoFromDb.DoVersionAspectInfo> versionedItems)
    {
      return false;
    }
  }
}
