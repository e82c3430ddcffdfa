/*
 * Blocks updating or deleting attribute definitions that are referenced by a MacPolicy in the
 * Active state. Main collects the affected ids from the event arguments and maps each id to its
 * item attribute name. It then loads the active policies, parses each policy condition with
 * MacConditionParser, and runs IsItemAttributeUsedInPolicyVisitor over each parsed expression. The
 * first id found in use ends the loop with an InnovatorServerException.
 */
using System.Linq;
using System.Xml;

using Aras.IOM;
using Aras.QueryBuilder;
using Aras.Server.Core.AccessControl.Mandatory;
using Aras.Server.Core.AccessControl.Mandatory.Queries;
using Aras.Server.Core.AccessControl.Mandatory.Validation;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.InternalMethods.AccessControl.Mandatory
{
    class OnBeforeChangeAttributeDefinition : IInternalMethod
    {
        private readonly MacConditionParser _macConditionParser;
        private readonly IQuery<FindMacPoliciesByStateContext, System.Collections.Generic.IReadOnlyCollection<MacPolicy>> _findMacPolicyByStateQuery;
        private readonly IDatabase _database;
        private readonly IErrorLookup _errorLookup;

        public OnBeforeChangeAttributeDefinition(
            IDatabase database,
            ICacheItemType cacheItemType,
            ICacheIdentity cacheIdentity,
            IServerConnection serverConnection,
            ICacheProperties cacheProperties,
            IErrorLookup errorLookup,
            IXProperties xProperties,
            ICachePermissions cachePermissions)
        {
            _errorLookup = errorLookup;
            _database = database;

            var innovator = new Innovator(serverConnection);
            _macConditionParser = new MacConditionParser(innovator, cacheProperties, errorLookup, xProperties, cachePermissions);
            _findMacPolicyByStateQuery = new SqlFindMacPoliciesByStateQuery(database, cacheItemType, cacheIdentity);
        }
        public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
        {
            // For a delete every id in IdList is checked.
            string updateId = (eventData as OnBeforeUpdateEventArgs)?.Id;
            // When eventData is neither an update nor a delete argument, the array holds a single
            // null id, so the loop still runs once, with null.
            string[] ids = updateId != null ? new[] { updateId } : (eventData as OnBeforeDeleteEventArgs)?.IdList.ToArray() ?? new string[] { null };

            // One name query is created per call and reused for every id of a delete.
            var itemAttributeQuery = new FindItemAttributeNameByAttributeDefinitionIdQuery(_database);
            foreach (string id in ids)
            {
                string itemAttributeName = itemAttributeQuery.Ask(id);

                if (IsUsedInActiveMacPolicy(itemAttributeName))
                {
                    throw new InnovatorServerException(_errorLookup.Lookup("ac_AttrDefinitionInActivePolicy"));
                }
            }
        }

        private bool IsUsedInActiveMacPolicy(string itemAttributeName)
        {
            // Active policies are fetched again for each id, so deleting n definitions queries the
            // active policies n times.
            var findMacPoliciesByStateContext = new FindMacPoliciesByStateContext($"Active");

            return _findMacPolicyByStateQuery.Ask(findMacPoliciesByStateContext).Any(policy => IsItemAttributeUsedInActiveMacPolicy(policy, itemAttributeName));
        }

        private bool IsItemAttributeUsedInActiveMacPolicy(MacPolicy policy, string name)
        {
            var visitor = new IsItemAttributeUsedInPolicyVisitor(name);

            // Conditions that the parser returns as null are skipped rather than counted as a use,
            // and the parser's out value is discarded. Any stops at the first expression whose
            // visit reports the name as used.
            return policy.EnumerateConditions()
                .Select(c => _macConditionParser.Parse(c, out var _))
                .Where(e => e != null)
                .Any(expression =>
                {
                    // One visitor instance is reused across expressions, and its IsUsed is read
                    // right after each Accept.
                    expression.Accept(visitor);
                    return visitor.IsUsed;
                });
        }
    }
}
