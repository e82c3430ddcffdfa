using Aras.IOM;
using Aras.QueryBuilder;
using Aras.Server.Core.AccessControl.Mandatory;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using MultiPartIdentifier = Microsoft.SqlServer.TransactSql.ScriptDom.MultiPartIdentifier;

namespace Aras.Server.Core.AccessControl.FetchPermissions;

/// <summary>
/// This class generates an SQL query for a given item attribute. <see cref="DerivedRelationshipSqlGenerator" /> is
/// required to create a join query if an item property being selected has a path property,
/// which is actually a part of an associated derived relationship.
/// This class is suitable for the cases when instead of user id or item id columns are required user id and item id constraints.
/// </summary>
internal class UserIdItemIdItemAttributeSqlGenerator : ItemAttributeSqlGenerator, IUserIdItemIdItemAttributeSqlGenerator
{
    /// <summary>
    /// These literals replace the column names of the id columns, so later stages can find the user
    /// id and item id columns by alias.
    /// </summary>
    internal const string UserIdAlias = "$userId$";
    internal const string ItemIdAlias = "$itemId$";

    public UserIdItemIdItemAttributeSqlGenerator(DerivedRelationshipSqlGenerator derivedRelationshipSqlGenerator,
                                          Innovator innovator, QueryDefinitionParser parser)
        : base(derivedRelationshipSqlGenerator, innovator, parser)
    {
    }

    /// <summary>
    /// The id column is added even when the attribute itself does not select it, because the item
    /// constraint filters on it; the set keeps it from being added twice.
    /// </summary>
    private protected override void AppendSelectedProperty(QueryDefinition queryDefinition, ItemAttributeDefinitionInfo attributeDefinition)
    {
        base.AppendSelectedProperty(queryDefinition, attributeDefinition);

        // Item id is used in constraints
        queryDefinition.QueryItem.SelectProperties = new HashSet<QueryItemProperty>(queryDefinition.QueryItem.SelectProperties
                                                                                                      .Append(new QueryItemProperty
                                                                                                              {
                                                                                                                  QueryItem = queryDefinition.QueryItem,
                                                                                                                  Name = "id"
                                                                                                              }));
    }

    /// <summary>
    /// Only select elements of the form itemTypeName.id are renamed; the casts assume every select
    /// element is a plain column reference, and any other shape throws.
    /// </summary>
    private protected override void AppendAliasToDefinedOnItemTypeIdColumn(SelectStatement itemAttributeSelectStatement, ItemTypeInfo itemType,
                                                                  CurrentEntityType currentEntityType)
    {
        foreach (SelectScalarExpression selectElement in ((QuerySpecification)itemAttributeSelectStatement.QueryExpression).SelectElements)
        {
            var columnReferenceExpression = (ColumnReferenceExpression)selectElement.Expression!;
            // The user alias is chosen when the current entity is the user, the item alias in
            // every other case.
            if (columnReferenceExpression.MultiPartIdentifier.Identifiers[0].Value == itemType.Name &&
                columnReferenceExpression.MultiPartIdentifier.Identifiers[1].Value == "id")
            {
                selectElement.ColumnName = new IdentifierOrValueExpression
                                           {
                                               ValueExpression = new StringLiteral { Value = currentEntityType == CurrentEntityType.CurrentUser ? UserIdAlias : ItemIdAlias }
                                           };
            }
        }
    }

    /// <summary>
    /// Leaving this empty keeps a second user filter out of the derived relationship query.
    /// </summary>
    private protected override void AppendCurrentUserConstraint(SelectStatement derivedRelationshipSelect, QueryItem root)
    {
        // It is not required, constraints were already applied before joining
        return;
    }

    /// <summary>
    /// Creates and appends a where clause that restricts the root item id to the item ids
    /// passed in the @itemIds parameter.
    /// </summary>
    private protected override void AppendCurrentItemConstraint(SelectStatement derivedRelationshipSelect, QueryItem root)
    {
        // Builds "root.id IN (SELECT [id] FROM [innovator].GenerateTableOfIDs(@itemIds))", so the
        // caller must supply @itemIds as a comma-joined id list.
        var inPredicate = new InPredicate
        {
            Expression = CreateColumnReference(root.Alias, "id")!,
            Subquery = new ScalarSubquery
            {
                QueryExpression = new QuerySpecification
                {
                    SelectElements =
                    {
                        new SelectScalarExpression
                        {
                            Expression =
                                new ColumnReferenceExpression
                                {
                                    MultiPartIdentifier =
                                        new MultiPartIdentifier
                                        {
                                            Identifiers =
                                            {
                                                new Identifier { Value = "id", QuoteType = QuoteType.SquareBracket }
                                            }
                                        }
                                }
                        }
                    },
                    FromClause = new FromClause
                    {
                        TableReferences =
                                    {
                                        new VariableMethodCallTableReference {
                                            MethodName = new Identifier { Value = "GenerateTableOfIDs" },
                                            Variable = new VariableReference { Name = "[innovator]" },
                                            Parameters = { new VariableReference { Name = "@itemIds" }}
                                        }
                                    }
                    }
                }
            }
        };

        // Joins this predicate to any existing WHERE condition with AND, or creates the WHERE
        // clause when there is none.
        AppendWithAndOrCreateWhereClause((QuerySpecification)derivedRelationshipSelect.QueryExpression, inPredicate);
    }
}
