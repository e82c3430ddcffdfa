/*
 * Copies one compiled XML schema attribute declaration into read-only values. These are its name,
 * tokenized datatype, use, fixed and default values, and the facet values of an inline NMTOKEN
 * restriction. Everything is set in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;

namespace Aras.TDF.Base
{
	public class XmlSchemaAttributeExtended
	{
		public XmlSchemaAttributeExtended(XmlSchemaAttribute attr)
		{
			if (attr == null)
				throw new ArgumentNullException("attr");

			Name = attr.Name;
			TokenizedType = attr.AttributeSchemaType.Datatype.TokenizedType;
			if (attr.SchemaType != null && TokenizedType == XmlTokenizedType.NMTOKEN)
			{
				// The inline type's content is taken to be a restriction, and each facet's Value
				// is collected, so for enumeration facets this lists the allowed tokens.
				var facets = ((XmlSchemaSimpleTypeRestriction)attr.SchemaType.Content).Facets;
				if (facets.Count > 0)
				{
					Restriction = new List<string>(facets.Count);
					foreach (XmlSchemaObject facet in facets)
					{
						Restriction.Add(((XmlSchemaFacet)facet).Value);
					}
				}
			}
			Use = attr.Use.ToString();
			Fixed = attr.FixedValue;
			Default = attr.DefaultValue;
		}

		public string Name { get; }

		public XmlTokenizedType TokenizedType { get; }

		public string Use { get; }

		public string Fixed { get; }

		public string Default { get; }

		/// <summary>
		/// Stays null unless the attribute is NMTOKEN with an inline type that has at least one
		/// facet.
		/// </summary>
		public IList<string> Restriction { get; }
	}
}
