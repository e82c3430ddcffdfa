/*
 * Maps each current-user property name to its expected .NET type, naming the properties a query
 * collects.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.AccessControl.Mandatory.Queries
{
	internal class MacCurrentUserPropertiesQueryContext
	{
		public IReadOnlyDictionary<string, System.Type> PropertiesToCollect { get; }

		public MacCurrentUserPropertiesQueryContext(IReadOnlyDictionary<string, System.Type> propertiesToCollect)
		{
			PropertiesToCollect = propertiesToCollect;
		}
	}
}
