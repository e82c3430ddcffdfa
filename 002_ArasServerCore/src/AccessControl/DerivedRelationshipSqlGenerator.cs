/*
 * Turns a QueryDefinition into a ScriptDom SelectStatement for a derived relationship. Generate
 * runs the data-type validator first, and if it finds errors it joins them with CRLF and throws an
 * InnovatorServerException. Otherwise SqlQueryDefinitionVisitor visits each query item and
 * collects select columns, a stack of FROM table references and a list of WHERE conditions. ToSql
 * then assembles these into one statement. Join conditions come from each item's single outgoing
 * reference; query reference visits themselves are skipped.
 */
using Aras.Server.Core.Abstractions.Internal;
using Aras.QueryBuilder;
using Aras.QueryBuilder.DataModel;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using MultiPartIdentifier = Microsoft.SqlServer.TransactSql.ScriptDom.MultiPartIdentifier;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Aras.Server.Core.AccessControl
{
	internal sealed class DerivedRelationshipSqlGenerator
	{
		private readonly ICacheItemType _itemTypeCache;
		private readonly ICacheProperties _propertiesCache;
		private readonly IErrorLookup _errorLookup;

		public DerivedRelationshipSqlGenerator(ICacheItemType itemTypeCache, ICacheProperties propertiesCache, IErrorLookup errorLookup)
		{
			_itemTypeCache = itemTypeCache;
			_propertiesCache = propertiesCache;
			_errorLookup = errorLookup;
		}

		/// <summary>
		/// A fresh validator is built on each call, so errors never carry over from an earlier
		/// definition.
		/// </summary>
		public SelectStatement Generate(QueryDefinition queryDefinition)
		{
			var validator = new DerivedRelationshipImplementationQueryValidator(_propertiesCache, _errorLookup);

			var errors = validator.Validate(queryDefinition);
			if (errors.Count > 0)
			{
				throw new InnovatorServerException(string.Join("\r\n", errors));
			}

			var queryDefinitionVisitor = new SqlQueryDefinitionVisitor(_itemTypeCache, _propertiesCache, _errorLookup);
			queryDefinition.Accept(queryDefinitionVisitor);

			return queryDefinitionVisitor.ToSql();
		}

		/// <summary>
		/// ToSql needs at least one visited QueryItem, because popping an empty stack throws
		/// InvalidOperationException.
		/// </summary>
		private sealed class SqlQueryDefinitionVisitor : QueryDefinitionVisitor
		{
			private readonly ICacheItemType _itemTypeCache;
			private readonly ICacheProperties _propertiesCache;
			private readonly IErrorLookup _errorLookup;
			private readonly List<SelectElement> _selectElements;
			/// <summary>
			/// Each item without a reference pushes its table. Each item with one pops the top
			/// entry and pushes a join that wraps it, so a chain of items folds into one nested
			/// join.
			/// </summary>
			private readonly Stack<TableReference> _fromTableReferences;
			private readonly List<BooleanExpression> _whereConditions;

			public SqlQueryDefinitionVisitor(ICacheItemType itemTypeCache, ICacheProperties propertiesCache, IErrorLookup errorLookup)
			{
				_itemTypeCache = itemTypeCache;
				_propertiesCache = propertiesCache;
				_errorLookup = errorLookup;
				_selectElements = new List<SelectElement>();
				_fromTableReferences = new Stack<TableReference>();
				_whereConditions = new List<BooleanExpression>();
			}

			public SelectStatement ToSql()
			{
				var selectStatement = new SelectStatement();
				var querySpecification = new QuerySpecification();

				// Handle select list
				foreach (var selectElement in _selectElements.DefaultIfEmpty(new SelectStarExpression()))
				{
					querySpecification.SelectElements.Add(selectElement);
				}

				// Handle from list
				var fromClause = new FromClause();
				// Takes the top reference, which after a chain of joined items is the join that
				// covers all of them.
				fromClause.TableReferences.Add(_fromTableReferences.Pop());
				querySpecification.FromClause = fromClause;

				// Handle where clause
				if (_whereConditions.Any())
				{
					// The conditions fold left, so c1, c2 and c3 become (c1 AND c2) AND c3.
					var searchCondition = _whereConditions.Aggregate((condition, next) => new BooleanBinaryExpression
					{
						BinaryExpressionType = BooleanBinaryExpressionType.And,
						FirstExpression = condition,
						SecondExpression = next
					});

					querySpecification.WhereClause = new WhereClause()
					{
						SearchCondition = searchCondition,
					};
				}

				selectStatement.QueryExpression = querySpecification;

				return selectStatement;
			}

			/// <summary>
			/// From runs before Where, and the join for this item uses the table reference already
			/// pushed by an earlier item.
			/// </summary>
			public override void Visit(QueryItem queryItem)
			{
				HandleSelect(queryItem);
				HandleFrom(queryItem);
				HandleWhere(queryItem);
			}

			public override void Visit(QueryReference queryReference)
			{
				// Skip. If we do not handle query references we do not need to visit them
			}

			public override void Visit(QueryDefinition queryDefinition)
			{
			}

			private void HandleSelect(QueryItem queryItem)
			{
				// A null SelectProperties adds no columns instead of failing.
				var selectExpressions = queryItem.SelectProperties?
					.Select(CreatePropertyReference)
					.Select(columnReference => new SelectScalarExpression()
					{
						Expression = columnReference,
					})
					?? Enumerable.Empty<SelectScalarExpression>();

				_selectElements.AddRange(selectExpressions);
			}

			private void HandleFrom(QueryItem queryItem)
			{
				// The table name is the item type's InstanceData and the alias is the query item's
				// alias, giving innovator.[TableName] AS [alias].
				var tableAlias = GetTableAlias(queryItem);
				var namedTableReferece = new NamedTableReference()
				{
					Alias = new Identifier { Value = queryItem.Alias, QuoteType = QuoteType.SquareBracket },
					SchemaObject = new SchemaObjectName()
					{
						Identifiers =
						{
							new Identifier(){ Value = "innovator" },
							new Identifier(){ Value = tableAlias, QuoteType = QuoteType.SquareBracket },
						}
					}
				};

				// The previously pushed reference becomes the left side and this item's table the
				// right side, joined on the reference's condition.
				if (queryItem.OutgoingReferences.Any())
				{
					// Items with two or more outgoing references are rejected, because a single
					// join per item is all the stack folding supports.
					if(queryItem.OutgoingReferences.Count > 1)
					{
						throw new InvalidOperationException("Derived Relationship doesn't support QueryItems with several QueryReferences.");
					}

					var queryReference = queryItem.OutgoingReferences[0];
					var firstQueryItemReference = _fromTableReferences.Pop();
					var joinCondition = CreateJoinCondition(queryReference);

					var joinTableReference = new QualifiedJoin()
					{
						FirstTableReference = firstQueryItemReference,
						SecondTableReference = namedTableReferece,
						SearchCondition = joinCondition
					};

					_fromTableReferences.Push(joinTableReference);
					
					return;
				}
			
				_fromTableReferences.Push(namedTableReferece);
			}

			private void HandleWhere(QueryItem queryItem)
			{
				if(queryItem.Condition != null)
				{
					var booleanExpression = CreateWhereCondition(queryItem);
					_whereConditions.Add(booleanExpression);
				}
			}

			private string GetTableAlias(QueryItem queryItem) =>
				_itemTypeCache.GetItemType(CriteriaType.Id, queryItem.ItemTypeId).InstanceData;

			/// <summary>
			/// A reference with no condition joins on 1 = 1, so every row of the left side pairs
			/// with every row of the right side.
			/// </summary>
			private BooleanExpression CreateJoinCondition(QueryReference reference)
			{
				if(reference.Condition == null)
				{
					return CreateAlwaysTrueBooleanExpression();
				}

				var visitor = new SqlScriptDomExpressionGenerator(_propertiesCache, _errorLookup);
				reference.Condition.Accept(visitor);

				return visitor.ToSql();
			}

			private static BooleanExpression CreateAlwaysTrueBooleanExpression()
			{
				return new BooleanComparisonExpression()
				{
					ComparisonType = BooleanComparisonType.Equals,
					FirstExpression = new IntegerLiteral() { Value = "1" },
					SecondExpression = new IntegerLiteral() { Value = "1" }

				};
			}

			/// <summary>
			/// Called only when HandleWhere has found a non-null Condition, so no null check is
			/// needed here.
			/// </summary>
			private BooleanExpression CreateWhereCondition(QueryItem item)
			{
				var visitor = new SqlScriptDomExpressionGenerator(_propertiesCache, _errorLookup);
				item.Condition.Accept(visitor);

				return visitor.ToSql();
			}

			/// <summary>
			/// Builds [alias].[name] from the owning query item's alias, which matches the alias
			/// given to that item's table in HandleFrom.
			/// </summary>
			private static ColumnReferenceExpression CreatePropertyReference(QueryItemProperty queryItemProperty)
			{
				return new ColumnReferenceExpression()
				{
					MultiPartIdentifier = new MultiPartIdentifier()
					{
						Identifiers =
						{
							new Identifier(){ Value = queryItemProperty.QueryItem.Alias, QuoteType = QuoteType.SquareBracket },
							new Identifier(){ Value = queryItemProperty.Name, QuoteType = QuoteType.SquareBracket }
						}
					}
				};
			}
		}
	}
}
