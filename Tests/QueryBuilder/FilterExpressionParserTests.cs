/*
 * Checks that an OData filter string, once tokenized and built into a tree, keeps operator
 * precedence, quote escaping and function arguments intact. It also checks that null gets its own
 * token type and that an unclosed string fails.
 */
using Aras.Server.Core.OData;
using Xunit;

namespace Aras.Tests.QueryBuilder;

/// <summary>
/// An OData $filter through the project's tokenizer and QueryOptions.BuildFilterTree, the tree
/// AMLBuilder turns into AML conditions.
/// </summary>
public class FilterExpressionParserTests
{
    [Fact]
    public void FilterBecomesTreeOfComparisonsFunctionsAndOperators()
    {
        // The outer and binds last, so the parenthesized or group becomes its right child.
        var tree = (BinaryOperationNode)QueryOptions.BuildFilterTree(
            FilterExpressionParser.GetExpressionTokens("name eq 'it''s' and (size gt 3 or not startswith(owned_by_id/name,'a b'))"));

        Assert.Equal(BinaryOperationType.and, tree.OperationType);
        var name = (BinaryOperationNode)tree.Left;
        // The doubled quote inside 'it''s' collapses to a single apostrophe in the constant's
        // value, while the token still reads eq.
        Assert.Equal(("name", BinaryOperationType.eq, "it's", "eq"),
            (((PropertyNode)name.Left).PropertyName, name.OperationType, ((ConstantNode)name.Right).Value, name.FilterToken.Value));

        var or = (BinaryOperationNode)tree.Right;
        Assert.Equal(BinaryOperationType.or, or.OperationType);
        Assert.Equal(BinaryOperationType.gt, ((BinaryOperationNode)or.Left).OperationType);
        var startsWith = (FunctionCallNode)((UnaryOperationNode)or.Right).Expression;
        Assert.Equal("startswith", startsWith.Name);
        // The slash path and the space inside quotes each stay whole as a single argument.
        Assert.Equal(["owned_by_id/name", "a b"], startsWith.Arguments);
    }

    [Fact]
    public void NullIsItsOwnTokenAndAnOpenStringIsRejected()
    {
        var isNull = (BinaryOperationNode)QueryOptions.BuildFilterTree(FilterExpressionParser.GetExpressionTokens("team_id eq null"));
        Assert.Equal(FilterTokenType.Null, isNull.Right.FilterToken.Type);

        // The unclosed quote is rejected during tokenization, before any tree is built.
        Assert.Throws<ArgumentException>(() => FilterExpressionParser.GetExpressionTokens("name eq 'open"));
    }
}
