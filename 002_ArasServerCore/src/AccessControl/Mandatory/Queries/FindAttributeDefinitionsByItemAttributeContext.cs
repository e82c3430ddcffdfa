/*
 * Carries the item attribute id that a query looks up attribute definitions by.
 */
namespace Aras.Server.Core.AccessControl.Mandatory.Queries
{
	internal sealed class FindAttributeDefinitionsByItemAttributeContext
	{
		public string ItemAttributeId { get; }

		public FindAttributeDefinitionsByItemAttributeContext(string itemAttributeId)
		{
			ItemAttributeId = itemAttributeId;
		}
	}

}
