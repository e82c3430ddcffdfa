using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Aras.QueryBuilder;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.AccessControl.Mandatory.Validation
{
	/// <summary>
	/// Checks the implementation query of the derived relationship an item attribute definition
	/// reads: the query may reach no deeper from its root query item than the ac_QueryDepthLimit
	/// variable allows.
	/// </summary>
	internal class ItemAttributeDefinitionDrImplementationQueryValidator : IItemAttributeDefinitionDrImplementationQueryValidator
	{
		private readonly IAttrDefinitionQueryDepthLimitProvider _queryDepthLimitProvider;
		private readonly IErrorLookup _errorLookup;

		public ItemAttributeDefinitionDrImplementationQueryValidator(IAttrDefinitionQueryDepthLimitProvider queryDepthLimitProvider, IErrorLookup errorLookup)
		{
			_queryDepthLimitProvider = queryDepthLimitProvider;
			_errorLookup = errorLookup;
		}

		/// <summary>
		/// The depth is the number of references on the longest path from the root query item; a
		/// query of the root alone has depth 0.
		/// </summary>
		public IReadOnlyCollection<string> Validate(QueryDefinition queryDefinition)
		{
			var errors = new List<string>();
			var depthLimit = _queryDepthLimitProvider.GetQueryDepthLimit();
			if (GetDepth(queryDefinition.QueryItem) > int.Parse(depthLimit, NumberStyles.Integer, CultureInfo.InvariantCulture))
			{
				errors.Add(_errorLookup.Lookup("ac_QueryDepthLimitExceeded", depthLimit));
			}

			return errors;
		}

		private static int GetDepth(QueryItem queryItem)
		{
			return queryItem.OutgoingReferences.Count == 0
				? 0
				: 1 + queryItem.OutgoingReferences.Max(reference => GetDepth(reference.ChildQueryItem));
		}
	}
}
