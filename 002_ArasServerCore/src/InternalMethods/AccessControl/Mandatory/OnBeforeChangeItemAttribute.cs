/*
 * Runs before an item attribute is updated or deleted and refuses the change when an active
 * mandatory access control policy refers to that attribute by name. For each attribute id it loads
 * the attribute and fetches the active policies. It then parses each policy condition into an
 * expression and walks it with a visitor that reports whether the attribute name is used.
 * Conditions whose parse yields null are skipped.
 */
using System.Collections.Generic;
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
	internal class OnBeforeChangeItemAttribute : IInternalMethod
	{
		private readonly IQuery<FindMacPoliciesByStateContext, IReadOnlyCollection<MacPolicy>> _findMacPoliciesByStateQuery;
		private readonly IQuery<string, ItemAttributeInfo> _findItemAttributeByIdQuery;
		private readonly MacConditionParser _macConditionParser;
		private readonly IErrorLookup _errorLookup;

		public OnBeforeChangeItemAttribute(ICacheItemType cacheItemType, ICacheIdentity cacheIdentity,
			ICachePermissions cachePermissions, ICacheProperties cacheProperties, 
			IDatabase database, IServerConnection serverConnection, IXProperties xProperties, IErrorLookup errorLookup)
		{
			_errorLookup = errorLookup;
			var innovator = new Innovator(serverConnection);
			_macConditionParser = new MacConditionParser(innovator, cacheProperties, errorLookup, xProperties, cachePermissions);
			_findMacPoliciesByStateQuery = new SqlFindMacPoliciesByStateQuery(database, cacheItemType, cacheIdentity);
			_findItemAttributeByIdQuery = new FindItemAttributeByIdQuery(database);
		}

		public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
		{
			// Update events carry a single id. Delete events carry a list, and every id in it
			// is checked.
			string updateId = (eventData as OnBeforeUpdateEventArgs)?.Id;
			IEnumerable<string> attributeIds = updateId != null || !(eventData is OnBeforeDeleteEventArgs deleteArgs)
				? new[] { updateId }
				: deleteArgs.IdList;
			foreach (string attributeId in attributeIds)
			{
				ItemAttributeInfo attributeInfo = _findItemAttributeByIdQuery.Ask(attributeId);
				if (IsUsedInActiveMacPolicy(attributeInfo))
				{
					// The error names the attribute and stops the whole update or delete at the
					// first attribute found in use.
					throw new InnovatorServerException(_errorLookup.Lookup("ac_ForbidItemAttributeChanging", attributeInfo.Name));
				}
			}
		}

		private bool IsUsedInActiveMacPolicy(ItemAttributeInfo itemAttribute)
		{
			var queryContext = new FindMacPoliciesByStateContext("Active");
			// Active policies are queried again for every attribute id checked.
			var macPolicies = _findMacPoliciesByStateQuery.Ask(queryContext);
			return macPolicies.Any(policy => IsItemAttributeUsedInActiveMacPolicy(policy, itemAttribute.Name));
		}

		private bool IsItemAttributeUsedInActiveMacPolicy(MacPolicy policy, string name)
		{
			var isUsedInPolicyVisitor =
				new IsItemAttributeUsedInPolicyVisitor(name);
			// Parse errors are discarded through the out parameter. One visitor instance is reused
			// for all of this policy's expressions, and Any stops at the first one reporting a
			// use.
			return policy.EnumerateConditions().Select(c => _macConditionParser.Parse(c, out _))
				.Where(e => e != null)
				.Any(expression =>
				{
					expression.Accept(isUsedInPolicyVisitor);
					return isUsedInPolicyVisitor.IsUsed;
				});
		}
	}
}
