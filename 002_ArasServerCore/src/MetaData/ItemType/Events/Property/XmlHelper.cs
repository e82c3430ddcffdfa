/*
 * Reads the text of a property item's data_type element; the result may be null.
 */
using System.Xml;

namespace Aras.Server.Core.MetaData.ItemType.Events.Property;

#nullable enable

internal static class XmlHelper
{
	internal static string? GetDataTypeName(XmlElement item)
	{
		return BaseXml.GetNodeElement(item, "data_type");
	}
}
