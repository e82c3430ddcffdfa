/*
 * Reads property values and attributes from an item's XML element, where each property is a child
 * element named after it. A missing property throws an ArgumentException naming the query alias
 * and the property, except for names starting with xp- (any case). Those names, and a null item
 * element, read as an empty string.
 */
using System;
using System.Globalization;
using System.Xml;

namespace Aras.Server.Core.QueryBuilder.Utils
{
	internal static class GetPropertyAttributeUtil
	{
		private static XmlNode GetPropertyWithValidation(string queryAlias, XmlElement itemXmlElement, string propertyName)
		{
			if (itemXmlElement != null)
			{
				// The property name is used as an XPath expression, so the first matching node is
				// returned.
				var property = itemXmlElement.SelectSingleNode(propertyName);

				if (property == null)
				{
					if (IsXClassProperty(propertyName))
					{
						return null;
					}

					// This always throws, so the return below is reached only when a node was
					// found.
					ThrowPropertyNotFoundException(queryAlias, propertyName);
				}

				return property;
			}

			return null;
		}

		internal static bool IsXClassProperty(string propertyName)
		{
			return propertyName.StartsWith("xp-", StringComparison.OrdinalIgnoreCase);
		}

		internal static void ThrowPropertyNotFoundException(string queryAlias, string propertyName)
		{
			throw new ArgumentException(string.Format(CultureInfo.InvariantCulture,
				"Item with alias=\"{0}\" doesn't contain property with name=\"{1}\"", queryAlias, propertyName));
		}

        internal static void ThrowAttributeNotFoundException(string propertyName, string attributeName)
        {
            throw new ArgumentException(string.Format(CultureInfo.InvariantCulture,
                "Property with name=\"{0}\" doesn't contain attribute with name=\"{1}\"", propertyName, attributeName));
        }

		internal static string GetProperty(string queryAlias, XmlElement itemXmlElement, string name)
		{
			var property = GetPropertyWithValidation(queryAlias, itemXmlElement, name);

			if (property == null)
			{
				return string.Empty;
			}

			return property.InnerText;
		}

		internal static string GetPropertyAttribute(string queryAlias, XmlElement itemXmlElement, string propertyName, string attributeName)
		{
			var property = GetPropertyWithValidation(queryAlias, itemXmlElement, propertyName) as XmlElement;

			if (property == null)
			{
				return string.Empty;
			}

			// GetAttribute returns an empty string when the attribute is missing, so a missing
			// attribute and an empty one look the same.
			return property.GetAttribute(attributeName);
		}
	}
}
