/*
 * Base class for generators that turn an is-classified-by-xClass call into SQL. Generate reads the
 * call's single constant xClass id and adds a LEFT JOIN on xClassifiableItem_xClass to the
 * context's join set. It returns a predicate that holds when a matching row exists. Subclasses
 * supply the target alias, the SQL expression for the target item id and the classifiable item
 * type.
 */
using System.Linq;
using Aras.QueryBuilder;
using Aras.Server.Core.DBClasses;

namespace Aras.Server.Core.AccessControl.Mandatory
{
  internal abstract class IsClassifiedByXClassMethodCodeGenerator : IMethodCodeGenerator
  {
    private readonly ICacheItemType _itemTypeCache;
    private readonly ICacheXProperties _cacheXProperties;

    protected abstract string TargetTableAlias { get; }

    protected abstract string TargetItemIdSqlClause { get; }

    protected abstract ItemTypeInfo GetCallTargetItemType(MethodCallExpression expression, MethodGeneratorContext context);

    protected IsClassifiedByXClassMethodCodeGenerator(ICacheItemType itemTypeCache, ICacheXProperties cacheXProperties)
    {
      _itemTypeCache = itemTypeCache;
      _cacheXProperties = cacheXProperties;
    }

    public string Generate(MethodCallExpression expression, MethodGeneratorContext context)
    {
      // Single() throws unless the call has exactly one parameter, and the cast throws unless that
      // parameter is a Constant.
      string xClassId = ((Constant)expression.Parameters.Single()).Value;
      GuidModule.IsIdValid(xClassId, true);

      string tableName = SqlQueryHelper.GetSafeDbObjectName("xClassifiableItem_xClass");
      // The alias combines the target alias, tree name and class name, so repeated calls for the
      // same xClass and target produce identical join text.
      string tableAlias = GenerateIsClassifiedByXClassAlias(xClassId);
      ItemTypeInfo classifiableItemType = GetCallTargetItemType(expression, context);
      string joinCondition =
        GenerateConcretePolySourcePredicate(tableAlias, classifiableItemType)
        + " AND " + $"{tableAlias}.SOURCE_ID = {TargetItemIdSqlClause}"
        + " AND " + $"{tableAlias}.RELATED_ID = N'{SqlQueryHelper.EscapeString(xClassId)}'";

      // LEFT JOIN keeps target rows that have no classification; the returned IS NOT NULL test
      // then tells matched rows from unmatched ones.
      context.JoinStatements.Add($"LEFT JOIN [innovator].{tableName} AS {tableAlias} ON {joinCondition}");

      return $"{tableAlias}.id IS NOT NULL";
    }

    private string GenerateIsClassifiedByXClassAlias(string xClassId)
    {
      XClassInfo xClassInfo = _cacheXProperties.GetXClassInfo(xClassId);
      XClassificationTreeInfo xClassificationTreeInfo = _cacheXProperties.GetXClassificationTreeInfo(xClassInfo.SourceId);

      return SqlQueryHelper.GetSafeDbObjectName(TargetTableAlias + "_IS_CLASSIFIED_BY_" + xClassificationTreeInfo.Name + "_" + xClassInfo.Name);
    }

    private string GenerateConcretePolySourcePredicate(string xClassAlias, ItemTypeInfo classifiableItemType)
    {
      ItemTypeInfo concreteRelationshipItemType = GetConcreteRelationshipItemType(classifiableItemType);
      // When no relationship type named "<ItemType>_xClass" is cached, the always-true 1 = 1 takes
      // the place of the ITEMTYPE filter, so the AND chain stays well formed.
      if (concreteRelationshipItemType == null)
      {
        return "1 = 1";
      }

      return $"{xClassAlias}.ITEMTYPE = N'{SqlQueryHelper.EscapeString(concreteRelationshipItemType.Id)}'";
    }

    private ItemTypeInfo GetConcreteRelationshipItemType(ItemTypeInfo classifiableItemType)
    {
      // Example: a classifiable type named Part looks up a type named Part_xClass.
      string relationshipName = classifiableItemType.Name + "_xClass";
      return _itemTypeCache.TryGetItemType(CriteriaType.Name, relationshipName);
    }
  }
}
