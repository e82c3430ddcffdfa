/*
 * Walks a MAC condition expression and collects an error for each construct this visitor rejects.
 * A method call is rejected unless its name is in a fixed set of supported MacPolicy functions. A
 * constant is rejected when it is a valid environment attribute name. Errors build up in
 * CollectedErrors over the whole walk.
 */
using System.Collections.Generic;
using Aras.QueryBuilder;
using System.Collections.Immutable;
using System.Linq;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.AccessControl.Mandatory.Validation
{
	internal class ValidateCSharpSupportedMacConditionEntitiesVisitor : ExpressionVisitorEmpty
	{
		/// <summary>
		/// The names are written as string literals that convert to MultiPartIdentifier, and a call
		/// is supported only when its name matches one of these entries.
		/// </summary>
		private static readonly HashSet<MultiPartIdentifier> SupportedMethods = new HashSet<MultiPartIdentifier>
		{
			"MacPolicy.CurrentUser.IsMemberOf",
			"MacPolicy.String.Contains",
			"MacPolicy.Collection.IsEmpty",
			"MacPolicy.Collection.Overlaps",
			"MacPolicy.Collection.Contains",
			"MacPolicy.CurrentItem.HasUserVisibilityPolicyAccess",
			"MacPolicy.CurrentItem.IsClassifiedByXClass",
			"MacPolicy.CurrentItem.IsXPropertyDefined",
			"MacPolicy.CurrentUser.IsClassifiedByXClass",
			"MacPolicy.CurrentUser.IsXPropertyDefined"
		};
		private readonly IErrorLookup _errorLookup;

		/// <summary>
		/// A HashSet, so the same message produced by several nodes is stored once.
		/// </summary>
		public HashSet<string> CollectedErrors { get; } = new HashSet<string>();

		public ValidateCSharpSupportedMacConditionEntitiesVisitor(IErrorLookup errorLookup)
		{
			_errorLookup = errorLookup;
		}

		public override void Visit(MethodCallExpression expression)
		{
			MultiPartIdentifier methodName = expression.MethodName;
			if (!SupportedMethods.Contains(methodName))
			{
				// The message includes the unsupported method name, cast back to string.
				string error = _errorLookup.Lookup("mp_NotSupportedFunction", (string)methodName);
				CollectedErrors.Add(error);
			}
		}

		public override void Visit(Constant value)
		{
			// Constants that are valid environment attribute names are reported, since environment
			// attributes are not supported here; other constants pass.
			if (EnvironmentAttributeInfo.IsValidName(value.RawValue))
			{
				string error = _errorLookup.Lookup("mp_NotSupportedEnvironmentAttribute");
				CollectedErrors.Add(error);
			}
		}
	}
}
