/*
 * Checks a parsed policy expression tree for method calls outside a fixed allow list and gathers a
 * localized error for each one found. The visitor reacts only to method-call nodes; the caller
 * runs it over the tree and then reads CollectedErrors.
 */
using System.Collections.Generic;
using Aras.Server.Core.Abstractions.Internal;
using Aras.QueryBuilder;

namespace Aras.Server.Core.AccessControl.Mandatory.Validation
{
    internal class ValidateCSharpSupportedMethodCallExpressionsVisitor : ExpressionVisitorEmpty
    {
        private readonly IErrorLookup _errorLookup;
        /// <summary>
        /// Allowed calls, matched against the full dotted method name of each call; any other name,
        /// including a shorter or differently prefixed one, is rejected.
        /// </summary>
        private readonly static HashSet<MultiPartIdentifier> SupportedMethods = new HashSet<MultiPartIdentifier>
        {
            (MultiPartIdentifier) "MacPolicy.CurrentUser.IsMemberOf",
            (MultiPartIdentifier) "MacPolicy.String.Contains",
            (MultiPartIdentifier) "MacPolicy.Collection.IsEmpty",
            (MultiPartIdentifier) "MacPolicy.Collection.Overlaps",
            (MultiPartIdentifier) "MacPolicy.Collection.Contains",
            (MultiPartIdentifier) "MacPolicy.CurrentItem.HasUserVisibilityPolicyAccess",
            (MultiPartIdentifier) "MacPolicy.CurrentItem.IsClassifiedByXClass",
            (MultiPartIdentifier) "MacPolicy.CurrentItem.IsXPropertyDefined",
            (MultiPartIdentifier) "MacPolicy.CurrentUser.IsClassifiedByXClass",
            (MultiPartIdentifier) "MacPolicy.CurrentUser.IsXPropertyDefined"
        };

        /// <summary>
        /// Errors accumulate across every Visit call and nothing here clears them, so a fresh
        /// visitor is needed for each validation run.
        /// </summary>
        public IList<string> CollectedErrors { get; } = new List<string>();

        public ValidateCSharpSupportedMethodCallExpressionsVisitor(IErrorLookup errorLookup)
        {
            _errorLookup = errorLookup;
        }

        public override void Visit(MethodCallExpression expression)
        {
            MultiPartIdentifier methodName = expression.MethodName;

            if (!SupportedMethods.Contains(methodName))
            {
                var error = _errorLookup.Lookup("mp_NotSupportedFunction", (string)methodName);
                CollectedErrors.Add(error);
            }
        }
    }
}
