/*
 * Turns a derived relationship's AML implementation query into a T-SQL SELECT that fits the
 * departure UNION in DomainAccessSqlGenerator. GenerateSql loads the AML into an Item and parses
 * it into a QueryDefinition. It replaces the root's select list, builds a statement tree with
 * DerivedRelationshipSqlGenerator, and appends a constant relationship id and the deepest query
 * item's id. It then renders the tree with Sql100ScriptGenerator. The caches and the error lookup
 * are only passed through to the parser and the generator.
 */
namespace Aras.Server.Core.AccessControl.Domain
{
    using System.Collections.Generic;
    using Aras.IOM;
    using Aras.QueryBuilder;
    using Aras.QueryBuilder.DataModel;
    using Aras.Server.Core.AccessControl;
    using Aras.Server.Core.AccessControl.Mandatory;
    using Aras.Server.Core.Abstractions.Internal;
    using Microsoft.SqlServer.TransactSql.ScriptDom;
    using MultiPartIdentifier = Microsoft.SqlServer.TransactSql.ScriptDom.MultiPartIdentifier;

    internal sealed class NonPersistingDerivedRelationshipSqlGenerator : INonPersistingDerivedRelationshipSqlGenerator
    {
        private readonly ICacheItemType _itemTypeCache;
        private readonly ICacheProperties _propertiesCache;
        private readonly IXProperties _xProperties;
        private readonly ICachePermissions _cachePermissions;
        private readonly IServerConnection _serverConnection;
        private readonly IErrorLookup _errorLookup;

        public NonPersistingDerivedRelationshipSqlGenerator(ICacheItemType itemTypeCache, ICacheProperties propertiesCache, IXProperties xProperties, ICachePermissions cachePermissions, IServerConnection serverConnection, IErrorLookup errorLookup)
        {
            this._itemTypeCache = itemTypeCache;
            this._propertiesCache = propertiesCache;
            this._xProperties = xProperties;
            this._cachePermissions = cachePermissions;
            this._serverConnection = serverConnection;
            this._errorLookup = errorLookup;
        }

        /// <summary>
        /// Each call builds fresh parser and generator objects, so calls share no state beyond the
        /// injected caches.
        /// </summary>
        public string GenerateSql(DerivedRelationshipInfo derivedRelationshipInfo)
        {
            var item = Item.CreateItem(this._serverConnection);
            item.loadAML(derivedRelationshipInfo.ImplementationQuery);
            QueryDefinition queryDefinition = new QueryDefinitionParser(new MacPolicyPropertiesProvider(this._propertiesCache, this._xProperties, this._cachePermissions)).Parse(item);

            DerivedRelationshipSqlGenerator derivedRelationshipSqlGenerator = new DerivedRelationshipSqlGenerator(this._itemTypeCache, this._propertiesCache, this._errorLookup);
            // The deepest item is found before the select list is changed. Its alias becomes the
            // source of destination_id.
            QueryItem rootQueryItem = FindChildQueryItemByRootQueryItemRecursively(queryDefinition.QueryItem);
            // These six columns replace whatever the AML selects. Their order must match the
            // departure columns of the unidr query in DomainAccessSqlGenerator, because the two
            // are combined with UNION ALL.
            queryDefinition.QueryItem.SelectProperties = new List<QueryItemProperty>()
            {
                new QueryItemProperty() { Name = "id", QueryItem = queryDefinition.QueryItem },
                new QueryItemProperty() { Name = "created_by_id", QueryItem = queryDefinition.QueryItem },
                new QueryItemProperty() { Name = "managed_by_id", QueryItem = queryDefinition.QueryItem },
                new QueryItemProperty() { Name = "owned_by_id", QueryItem = queryDefinition.QueryItem },
                new QueryItemProperty() { Name = "team_id", QueryItem = queryDefinition.QueryItem },
                new QueryItemProperty() { Name = "permission_id", QueryItem = queryDefinition.QueryItem }
            };
            SelectStatement tree = derivedRelationshipSqlGenerator.Generate(queryDefinition);
            // The relationship id is emitted as a string literal, so every row of this query
            // carries the same dr_relationship_id.
            var selectElementForDerivedRelationshipId = new SelectScalarExpression
            {
                ColumnName = new IdentifierOrValueExpression { ValueExpression = new StringLiteral { Value = "dr_relationship_id" } },
                Expression = new StringLiteral { Value = derivedRelationshipInfo.Id },
            };

            // For example, if the deepest item's alias is t2, this renders as [t2].[id] AS
            // destination_id, the column the template matches against item.ID.
            var selectElementForDestinationId = new SelectScalarExpression
            {
                Expression = new ColumnReferenceExpression
                {
                    MultiPartIdentifier = new MultiPartIdentifier
                    {
                        Identifiers =
                        {
                            new Identifier { Value = rootQueryItem.Alias, QuoteType = QuoteType.SquareBracket },
                            new Identifier { Value = "id", QuoteType = QuoteType.SquareBracket }
                        }
                    }
                },
                ColumnName = new IdentifierOrValueExpression { ValueExpression = new StringLiteral { Value = "destination_id" } }
            };

            // The cast requires the generated query to be a plain query specification. Any other
            // query expression shape throws InvalidCastException here.
            var querySpecification = (QuerySpecification)tree.QueryExpression;
            // The two columns are appended after the six root columns, which keeps the
            // eight-column order of the UNION.
            querySpecification.SelectElements.Add(selectElementForDerivedRelationshipId);
            querySpecification.SelectElements.Add(selectElementForDestinationId);

            var generator = new Sql100ScriptGenerator();
            generator.GenerateScript(tree, out var result);
            return result;
        }

        /// <summary>
        /// Follows only the first outgoing reference at each level, because the return exits the
        /// loop on its first pass. For a chain A → B → C it returns C, and an item with no
        /// references returns itself.
        /// </summary>
        private static QueryItem FindChildQueryItemByRootQueryItemRecursively(QueryItem currentQueryItem)
        {
            foreach (var outgoingReference in currentQueryItem.OutgoingReferences)
            {
                return FindChildQueryItemByRootQueryItemRecursively(outgoingReference.ChildQueryItem);
            }

            return currentQueryItem;
        }
    }
}
