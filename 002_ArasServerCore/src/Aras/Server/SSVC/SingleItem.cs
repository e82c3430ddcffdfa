/*
 * Mutable holder of one item's config id, item type id, type name and XML.
 */
using System.Xml.XPath;

namespace Aras.Server.SSVC
{
	internal class SingleItem
	{
		internal string ConfigId { get; set; }

		internal string ItemTypeId { get; set; }

		internal IXPathNavigable Item { get; set; }

		internal string ItemTypeName { get; set; }
	}
}
