/*
 * Declares builders of System.Linq.Expressions trees for MAC conditions. They generate method
 * calls, cast constants to a target type, and wrap a property lookup with an x-property presence
 * check.
 */
using System;
using LinqExpression = System.Linq.Expressions.Expression;

namespace Aras.Server.Core.AccessControl.Mandatory.CSharpExpressions
{
	internal interface ICSharpMethodCallExpressionGenerator
	{
		LinqExpression Generate(CSharpMethodCallExpressionGeneratorContext context);
	}

	internal interface IExpressionTypeConverter
	{
		LinqExpression CastConstantExpressionToType(Type type, int? decimalScale, Aras.QueryBuilder.Constant constant, LinqExpression constantExpression);
	}

	internal interface IXPropertyExpressionHandler
	{
		LinqExpression HandleExpressionWithCheckXPropertyPresence(LinqExpression originalLambdaExpression, LinqExpression getPropertyValueExpression);
	}

	internal static class StringComparisonConstants
	{
		/// <summary>
		/// Invariant culture with case ignored, so text matching does not depend on the server's
		/// locale.
		/// </summary>
		internal const StringComparison DefaultStringComparison = StringComparison.InvariantCultureIgnoreCase;
	}
}
