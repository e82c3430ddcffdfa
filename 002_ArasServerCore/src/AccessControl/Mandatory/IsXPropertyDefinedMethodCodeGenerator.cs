/*
 * Base class for generators that turn an is-xProperty-defined call into SQL. Generate checks that
 * the single constant argument is an xProperty name allowed for the target item type, and throws a
 * looked-up error otherwise. It then builds the xProperty value join through the property's query
 * builder and merges those joins into the context. It returns an IS NOT NULL test on the joined
 * $IS_DEFINED column. Subclasses supply the target alias and the item type.
 */
using System;
using System.Linq;
using Aras.QueryBuilder;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.AccessControl.Mandatory
{
  internal abstract class IsXPropertyDefinedMethodCodeGenerator : IMethodCodeGenerator
  {
    private readonly IXProperties _xProperties;
    private readonly InnovatorDatabase _database;
    private readonly IErrorLookup _errorLookup;

    protected abstract string TargetTableAlias { get; }

    protected abstract ItemTypeInfo GetCallTargetItemType(MethodCallExpression expression, MethodGeneratorContext context);

    protected IsXPropertyDefinedMethodCodeGenerator(IXProperties xProperties, InnovatorDatabase database, IErrorLookup errorLookup)
    {
      _xProperties = xProperties;
      _database = database;
      _errorLookup = errorLookup;
    }

    public string Generate(MethodCallExpression expression, MethodGeneratorContext context)
    {
      Constant propertyNameParameter = (Constant)expression.Parameters.Single();
      string propertyName = propertyNameParameter.Value;

      if (!XProperties.IsXPropertyName(propertyName))
      {
        throw new InvalidOperationException(_errorLookup.Lookup("mp_IsXPropertyDefinedArgumentShouldBeXPropertyName", propertyName));
      }

      ItemTypeInfo itemTypeInfo = GetCallTargetItemType(expression, context);
      // The match ignores case; SingleOrDefault throws if more than one allowed property matches
      // the name.
      PropertyInfo propertyInfo = _xProperties.GetAllowedXProperties(itemTypeInfo.Id, false).SingleOrDefault(
        p => string.Equals(p.Name, propertyName, StringComparison.OrdinalIgnoreCase));
      if (propertyInfo == null)
      {
        throw new InvalidOperationException(_errorLookup.Lookup("mp_XPropertyIsNotAllowedForItemType", propertyName, itemTypeInfo.Name));
      }

      string propertyIsDefinedIdentifier = GetPropertyIsDefinedIdentifier(itemTypeInfo, propertyInfo, context);
      return $"{propertyIsDefinedIdentifier} IS NOT NULL";
    }

    private string GetPropertyIsDefinedIdentifier(ItemTypeInfo itemTypeInfo, PropertyInfo propertyInfo, MethodGeneratorContext context)
    {
      // A throwaway DumbQueryDataInfo collects the join text and the database parameters that the
      // builder adds for this item type.
      DumbQueryDataInfo dumbQueryDataInfo = new DumbQueryDataInfo(itemTypeInfo);
      PropertyInfoExtensions.GetSqlQueryBuilderInstance(propertyInfo)
        .AddJoinForXPropertyValuesTable(TargetTableAlias, dumbQueryDataInfo, true, _database);

      // Parameter references in the collected joins are rewritten with the collected parameters
      // before merging, because only the join text reaches the context.
      var parameterReplacer = new DbParameterReplacer(_database);
      var parameters = dumbQueryDataInfo.DbCommandParameters;
      // UnionWith merges the rewritten joins and skips any join text already present.
      context.JoinStatements.UnionWith(dumbQueryDataInfo.JoinStatements.Select(s => parameterReplacer.Replace(s, parameters, propertyInfo)));
      string foreignTableAlias = _database.QuoteName(PropertyInfoExtensions.GetSqlQueryBuilderInstance(propertyInfo).GetForeignTableAlias(TargetTableAlias));
      // Example: property xColor yields the quoted column xColor$IS_DEFINED on the quoted foreign
      // table alias.
      string propertyIsDefinedIdentifier = _database.QuoteName(propertyInfo.Name + "$IS_DEFINED");
      return $"{foreignTableAlias}.{propertyIsDefinedIdentifier}";
    }
  }
}
