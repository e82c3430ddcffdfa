/*
 * Builds the SQL SELECT for an item attribute. It finds the attribute's definition for the item
 * type, parses the derived relationship's AML implementation query, adds the attribute's property
 * to the leaf query item and converts the result into a ScriptDom SelectStatement. The WHERE
 * clause is then tied to the current item or to the current user, and the statement is rendered as
 * T-SQL text. The private protected virtual steps let subclasses change the selection, the
 * constraints and the aliasing.
 */
using System;
using Aras.IOM;
using Aras.QueryBuilder;
using Aras.QueryBuilder.DataModel;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using MultiPartIdentifier = Microsoft.SqlServer.TransactSql.ScriptDom.MultiPartIdentifier;

namespace Aras.Server.Core.AccessControl.Mandatory
{
  internal class ItemAttributeSqlGenerator : IItemAttributeSqlGenerator
  {
    private readonly DerivedRelationshipSqlGenerator _derivedRelationshipSqlGenerator;
    private readonly Innovator _innovator;
    private readonly QueryDefinitionParser _parser;

    public ItemAttributeSqlGenerator(
      DerivedRelationshipSqlGenerator derivedRelationshipSqlGenerator,
      Innovator innovator, QueryDefinitionParser parser)
    {
      _derivedRelationshipSqlGenerator = derivedRelationshipSqlGenerator;
      _innovator = innovator;
      _parser = parser;
    }
    
    public string Generate(
      ItemAttributeInfo itemAttribute,
      ItemTypeInfo itemType,
      CurrentEntityType currentEntityType)
    {
      var definition = itemAttribute.FindItemAttributeDefinition(itemType);
      var query = AskQueryDefinition(definition);
      AppendSelectedProperty(query, definition);

      var derivedRelationshipSelect = _derivedRelationshipSqlGenerator.Generate(query);
      // Any entity type other than the two handled here throws, so a new CurrentEntityType value
      // needs its own case.
      switch (currentEntityType)
      {
        case CurrentEntityType.CurrentItem:
          AppendCurrentItemConstraint(derivedRelationshipSelect, query.QueryItem);
          break;
        case CurrentEntityType.CurrentUser:
          AppendCurrentUserConstraint(derivedRelationshipSelect, query.QueryItem);
          break;
        default:
          throw new InvalidOperationException($"{currentEntityType} is unsupported");
      }
      // Runs after the constraint is added; the base implementation does nothing.
      AppendAliasToDefinedOnItemTypeIdColumn(derivedRelationshipSelect, itemType, currentEntityType);
      
      return GenerateSql(derivedRelationshipSelect);
    }

    
    private QueryDefinition AskQueryDefinition(ItemAttributeDefinitionInfo attributeDefinition)
    {
      var query = attributeDefinition.DerivedRelationshipInfo.ImplementationQuery;
      var itmQuery = _innovator.newItem();
      // The stored query is wrapped in an AML root element before loading.
      itmQuery.loadAML($"<AML>{query}</AML>");

      var convertor = _parser;
      return convertor.Parse(itmQuery);
    }


    private protected virtual void AppendAliasToDefinedOnItemTypeIdColumn(
      SelectStatement itemAttributeSelectStatement,
      ItemTypeInfo itemType, 
      CurrentEntityType currentEntityType)
    { }

    private protected virtual void AppendSelectedProperty(QueryDefinition queryDefinition, ItemAttributeDefinitionInfo attributeDefinition)
    {
      // The visitor receives the definition's property name and is applied to the whole query
      // definition.
      var visitor = new AppendSelectPropertyToLeafQueryItem(attributeDefinition.PropertyName);
      queryDefinition.Accept(visitor);
    }

    protected static void AppendWithAndOrCreateWhereClause(QuerySpecification query, BooleanExpression expression)
    {
      // Example: with an existing WHERE a = 1, adding b = 2 gives a = 1 AND b = 2; without a WHERE
      // clause, the expression becomes the whole condition.
      var where = query.WhereClause ?? new WhereClause();
      where.SearchCondition = where.SearchCondition == null
        ? expression
        : new BooleanBinaryExpression()
          {
            BinaryExpressionType = BooleanBinaryExpressionType.And,
            FirstExpression = where.SearchCondition,
            SecondExpression = expression
          };

      query.WhereClause = where;
    }

    private protected virtual void AppendCurrentItemConstraint(SelectStatement derivedRelationshipSelect, QueryItem root)
    {
      // Produces [rootAlias].[id] = [item].[id], which requires a table or alias named item in the
      // SQL this fragment is embedded in.
      var constraint = new BooleanComparisonExpression
      {
        ComparisonType = BooleanComparisonType.Equals,
        FirstExpression = CreateColumnReference(root.Alias, "id"),
        SecondExpression = CreateColumnReference("item", "id"),
      };

      // The cast requires the select body to be a single QuerySpecification; any other query
      // expression type throws InvalidCastException.
      AppendWithAndOrCreateWhereClause((QuerySpecification)derivedRelationshipSelect.QueryExpression, constraint);
    }
    
    private protected virtual void AppendCurrentUserConstraint(SelectStatement derivedRelationshipSelect, QueryItem root)
    {
      // Produces [rootAlias].[id] = @cur_user_id, so the executing SQL must supply that variable.
      var constraint = new BooleanComparisonExpression
      {
        ComparisonType = BooleanComparisonType.Equals,
        FirstExpression = CreateColumnReference(root.Alias, "id"),
        SecondExpression = new VariableReference {Name = "@cur_user_id"}
      };

      AppendWithAndOrCreateWhereClause((QuerySpecification)derivedRelationshipSelect.QueryExpression, constraint);
    }

    protected static ColumnReferenceExpression CreateColumnReference(string tableName, string columnName)
    {
      return new ColumnReferenceExpression
      {
        MultiPartIdentifier = new MultiPartIdentifier
        {
          Identifiers =
          {
            new Identifier
            {
              // Both parts are quoted with square brackets, so the reference renders as
              // [table].[column].
              Value = tableName, QuoteType = QuoteType.SquareBracket
            },
            new Identifier
            {
              Value = columnName, QuoteType = QuoteType.SquareBracket
            }
          }
        }
      };
    }

    private static string GenerateSql(SelectStatement selectStatement)
    {
      // Renders the ScriptDom tree with the generator's default formatting options.
      new Sql100ScriptGenerator()
        .GenerateScript(selectStatement, out string selectStatementAsString);
      return selectStatementAsString;
    }
  }
}
