/*
 * Loads one MAC policy by id through an AML get request, with its controlled types and conditions
 * as relationships. It then turns the returned item into a MacPolicy with a MacPolicyMapper built
 * from the item type and identity caches.
 */
using System;
using System.Globalization;
using System.Security;
using Aras.IOM;

namespace Aras.Server.Core.AccessControl.Mandatory.Queries
{
	internal class FindMacPoliciesByIdQuery : IQuery<FindMacPolicyByIdContext, MacPolicy>
	{
		private readonly Innovator _innovator;
		private readonly MacPolicyMapper _macPolicyMapper;

		public FindMacPoliciesByIdQuery(
			Innovator innovator,
			ICacheItemType cacheItemType,
			ICacheIdentity cacheIdentity)
		{
			_innovator = innovator;
			_macPolicyMapper = new MacPolicyMapper(cacheItemType, cacheIdentity);
		}

		public MacPolicy Ask(FindMacPolicyByIdContext context)
		{
			if (context == null)
			{
				throw new ArgumentNullException("context");
			}

			// The id is XML-escaped so that characters such as < or & cannot change the AML. Both
			// relationship types are requested so the mapper receives the controlled types and
			// conditions in one round trip.
			string aml = string.Format(CultureInfo.InvariantCulture,
				@"<Item type=""mp_MacPolicy"" action=""get"">
	<id>{0}</id>
	<Relationships>
		<Item type=""mp_MacPolicyControlledType"" />
		<Item type=""mp_MacCondition"" />
	</Relationships>
</Item>", SecurityElement.Escape(context.Id));

			Item macPolicies = _innovator.newItem();
			macPolicies.loadAML(aml);

			Item macPolicyItem = macPolicies.apply();
			// Only errors for which isEmpty() is false are thrown; an error result for which
			// isEmpty() is true goes on to the mapper.
			if (macPolicyItem.isError() && !macPolicyItem.isEmpty())
			{
				throw new InvalidOperationException(macPolicyItem.getErrorString());
			}

			return _macPolicyMapper.Map(macPolicyItem);
		}
	}
}
