/*
 * Parses AML condition text into a query builder expression tree and gathers messages for
 * constructs the policy does not accept. The text is wrapped in an AML root, loaded into a new IOM
 * item and passed to a QueryDefinitionParser built on the policy property provider. Query
 * references are then checked for the allowed aliases and item types, and the condition tree is
 * walked to flag unsupported nodes. Problems go into the list returned through the out parameter;
 * they are not thrown.
 */
using Aras.IOM;
using Aras.QueryBuilder;
using Aras.QueryBuilder.DataModel;
using Aras.Server.Core.Abstractions.Internal;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Aras.Server.Core.AccessControl.Mandatory
{
    internal sealed class MacConditionParser : IMacConditionParser
    {
        private readonly Innovator _innovator;
        private readonly IErrorLookup _errorLookup;

        /// <summary>
        /// Public so that the compiler can hand this same parser to its SQL generator.
        /// </summary>
        public QueryDefinitionParser Parser { get; }

        public MacConditionParser(Innovator innovator, ICacheProperties cacheProperties, IErrorLookup errorLookup, IXProperties xProperties, ICachePermissions cachePermissions)
        {
            _innovator = innovator;
            Parser = new QueryDefinitionParser(new MacPolicyPropertiesProvider(cacheProperties, xProperties, cachePermissions)) {
                EnableQueryItemsXPathOnQueryItemProcessing = true
            };
            _errorLookup = errorLookup;
        }

        public Expression Parse(MacCondition condition, out IList<string> errors)
        {
            // The out list is assigned on every return path, so callers can test it without a null
            // check.
            errors = new List<string>();

            //it's not allowed: item has a reference on mac_condition without condition_xml. But the possibility to build an item without it is left
            if(string.IsNullOrEmpty(condition?.Condition))
            {
                // Returns null with no errors, the same outcome as AML whose query has no
                // condition, so for the compiler both cases lead to its always-true predicate.
                return null;
            }

            var macConditionItem = _innovator.newItem();
            // The condition text is inserted verbatim between the AML tags, so it must be
            // well-formed AML fragment content; invariant formatting keeps the interpolation
            // culture-independent.
            macConditionItem.loadAML(FormattableString.Invariant($"<AML>{condition.Condition}</AML>"));
            try
            {
                var queryDefinition = Parser.Parse(macConditionItem);

                // Replaces the list with a fresh one holding the reference checks' messages; the
                // visitor below appends to that same list, which is the one callers receive.
                ValidateSupportedQueryItems(queryDefinition, out errors);

                Expression queryItemExpression = queryDefinition.QueryItem.Condition;
                if(queryItemExpression is null)
                {
                    //empty condition is valid
                    return null;
                }

                var expressionVisitor = new ValidateSupportedExpressionAndValuesVisitor(errors, _errorLookup);
                queryItemExpression.Accept(expressionVisitor);

                // The tree is returned even when messages were added; the compiler rejects it on
                // any message, while the validator still runs its type checks over it.
                return queryItemExpression;
            }
            catch(Exception ex) when(ex is ArgumentException or KeyNotFoundException or NotSupportedException)
            {
                errors.Add(ex.Message);
            }

            return null;
        }

        private void ValidateSupportedQueryItems(QueryDefinition queryDefinition, out IList<string> errors)
        {
            errors = new List<string>();
            // Each outgoing reference is checked on four points independently, so one bad
            // reference can add up to four messages. A query with no references adds none.
            foreach(var queryReference in queryDefinition.QueryItem.OutgoingReferences)
            {
                //validate aliases
                if(!string.Equals(queryReference.ParentQueryItem.Alias, "CurrentItem", StringComparison.Ordinal))
                {
                    // The message receives the kind of mismatch ("alias" or "itemTypeId") and the
                    // actual value found.
                    var message = string.Format(CultureInfo.InvariantCulture, _errorLookup.Lookup("mp_UnsupportedItemTypeOrAliasInQueryDefinition"), "alias", queryReference.ParentQueryItem.Alias);
                    errors.Add(message);
                }

                //validate itemtypes
                if(!string.Equals(queryReference.ParentQueryItem.ItemTypeId, "D4E6378D54A3427F89BECDC52A0034D5", StringComparison.Ordinal))
                {
                    var message = string.Format(CultureInfo.InvariantCulture, _errorLookup.Lookup("mp_UnsupportedItemTypeOrAliasInQueryDefinition"), "itemTypeId", queryReference.ParentQueryItem.ItemTypeId);
                    errors.Add(message);
                }

                //validate aliases
                if(!string.Equals(queryReference.ChildQueryItem.Alias, "CurrentUser", StringComparison.Ordinal))
                {
                    var message = string.Format(CultureInfo.InvariantCulture, _errorLookup.Lookup("mp_UnsupportedItemTypeOrAliasInQueryDefinition"), "alias", queryReference.ChildQueryItem.Alias);
                    errors.Add(message);
                }

                //validate itemtypes
                if(!string.Equals(queryReference.ChildQueryItem.ItemTypeId, "45E899CD2859442982EB22BB2DF683E5", StringComparison.Ordinal))
                {
                    var message = string.Format(CultureInfo.InvariantCulture, _errorLookup.Lookup("mp_UnsupportedItemTypeOrAliasInQueryDefinition"), "itemTypeId", queryReference.ChildQueryItem.ItemTypeId);
                    errors.Add(message);
                }
            }
        }

        /// <summary>
        /// Adds one message for each InExpression, Count or Variable node it is called for; other
        /// node kinds keep the base class's handling.
        /// </summary>
        private sealed class ValidateSupportedExpressionAndValuesVisitor : ExpressionVisitorEmpty
        {
            private readonly IList<string> _errors;
            private readonly IErrorLookup _errorLookup;

            public ValidateSupportedExpressionAndValuesVisitor(IList<string> errors, IErrorLookup errorLookup)
            {
                _errors = errors;
                _errorLookup = errorLookup;
            }

            public override void Visit(InExpression expression)
            {
                var message = string.Format(CultureInfo.InvariantCulture, _errorLookup.Lookup("mp_UnsupportedWord"), "InExpression");
                _errors.Add(message);
            }

            public override void Visit(Count value)
            {
                var message = string.Format(CultureInfo.InvariantCulture, _errorLookup.Lookup("mp_UnsupportedWord"), "Count");
                _errors.Add(message);
            }

            public override void Visit(Variable value)
            {
                if(value is null)
                {
                    // A null variable throws rather than adding a message; ArgumentNullException
                    // derives from ArgumentException, so Parse's catch turns it into a message
                    // anyway.
                    throw new ArgumentNullException(nameof(value));
                }
                var message = string.Format(CultureInfo.InvariantCulture, _errorLookup.Lookup("mp_UnsupportedVariable"), "Variable", value.Name);
                _errors.Add(message);
            }
        }
    }
}
