/*
 * Carries the name that FindEnvironmentAttributeByNameQuery looks an environment attribute up by.
 */
namespace Aras.Server.Core.AccessControl.Mandatory.Queries
{
	internal class FindEnvironmentAttributeByNameContext
	{
		public string Name { get; }

		public FindEnvironmentAttributeByNameContext(string name)
		{
			Name = name;
		}
	}
}
