/*
 * Carries the id that FindEnvironmentAttributeByIdQuery looks an environment attribute up by.
 */
namespace Aras.Server.Core.AccessControl.Mandatory.Queries
{
	internal class FindEnvironmentAttributeByIdContext
	{
		public string Id { get; }

		public FindEnvironmentAttributeByIdContext(string attributeId)
		{
			Id = attributeId;
		}
	}
}
