/*
 * Wraps a read-only collection of environment attribute infos as a single context object.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.AccessControl.Mandatory
{
	internal sealed class PolicyEnvironmentAttributeParserContext
	{
		public IReadOnlyCollection<EnvironmentAttributeInfo> Attributes { get; }

		public PolicyEnvironmentAttributeParserContext(IReadOnlyCollection<EnvironmentAttributeInfo> attributes)
		{
			Attributes = attributes;
		}
	}
}
