using System;
using System.Linq;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.AccessControl.Mandatory.Validation;

namespace Aras.Server.Core.AccessControl.Mandatory
{
    /// <summary>
    /// Compiles a policy into the lambda that tells whether it lets a user get or discover an
    /// item: its get condition or its discover condition holds, as in the can_get and
    /// can_discover branches of the policy SQL. As in <see cref="MacConditionCompiler"/>, an
    /// empty condition, or one that does not parse, holds for every item.
    /// </summary>
    internal class MacPolicyLambdasCollector : IMacPolicyLambdasCollector
    {
        private static readonly Func<ItemWithProperties, ItemWithProperties, bool> True = (currentItem, currentUser) => true;

        private readonly IMacConditionParser _macConditionParser;
        private readonly IMacCsharpExpressionVisitorCreator _visitorCreator;
        private readonly IErrorLookup _errorLookup;

        public MacPolicyLambdasCollector(IMacConditionParser macConditionParser, IMacCsharpExpressionVisitorCreator visitorCreator, IErrorLookup errorLookup)
        {
            _macConditionParser = macConditionParser;
            _visitorCreator = visitorCreator;
            _errorLookup = errorLookup;
        }

        public Func<ItemWithProperties, ItemWithProperties, bool> CreateLambdaByMacPolicy(MacPolicy macPolicy, ItemTypeInfo itemTypeInfo)
        {
            var get = CreateLambda(macPolicy.Get, itemTypeInfo);
            var discover = CreateLambda(macPolicy.Discover, itemTypeInfo);
            return (currentItem, currentUser) => get(currentItem, currentUser) || discover(currentItem, currentUser);
        }

        /// <exception cref="InnovatorServerException">The condition uses what can only be checked in SQL.</exception>
        private Func<ItemWithProperties, ItemWithProperties, bool> CreateLambda(MacCondition condition, ItemTypeInfo itemTypeInfo)
        {
            if (string.IsNullOrEmpty(condition?.Condition))
            {
                return True;
            }

            var expression = _macConditionParser.Parse(condition, out var errors);
            if (expression is null || errors.Any())
            {
                return True;
            }

            var supportedEntitiesVisitor = new ValidateCSharpSupportedMacConditionEntitiesVisitor(_errorLookup);
            expression.Accept(supportedEntitiesVisitor);
            if (supportedEntitiesVisitor.CollectedErrors.Any())
            {
                throw new InnovatorServerException(string.Join("\r\n", supportedEntitiesVisitor.CollectedErrors));
            }

            var visitor = _visitorCreator.Create(itemTypeInfo);
            expression.Accept(visitor);
            return visitor.ToLambda().Compile();
        }
    }
}
