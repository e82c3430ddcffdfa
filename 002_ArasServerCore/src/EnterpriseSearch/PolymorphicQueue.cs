/*
 * Static helpers that change or query the Morphae relationships of a polymorphic ItemType.
 * ModifyPolymorphic sends a single edit of that ItemType carrying one Morphae add or delete per
 * item type, and throws on an error result. IsAddedToPoly reports whether any Morphae links the
 * two ids.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Aras.Server.Core.EnterpriseSearch
{
	internal class PolymorphicQueue
	{
		public readonly List<string> DocumentTypes = new List<string>();
		public readonly List<string> ElementTypes = new List<string>();
		public readonly List<string> PropertyTypes = new List<string>();

		public static void ModifyPolymorphic(Aras.IOM.Innovator innovator, IEnumerable<string> itemTypes, string polymorphicId, string action)
		{
			var morphaeSource = innovator.newItem("ItemType", "edit");
			morphaeSource.setID(polymorphicId);

			foreach (var itemType in itemTypes)
			{
				var morphae = innovator.newItem("Morphae", action);
				switch (action)
				{
					case "add":
						morphae.setProperty(EsConstants.PropertyRelatedId, itemType);
						break;
					case "delete":
						// Single quotes are doubled so the id stays inside the quoted literal of
						// the where clause; a null id yields an empty literal.
						morphae.setAttribute("where", string.Format(CultureInfo.InvariantCulture, "({0}='{1}')", EsConstants.PropertyRelatedId, itemType?.Replace("'", "''")));
						break;
					default:
						// Throws before anything is applied, but only when the list is non-empty.
						// An empty list skips the switch and applies an edit with no
						// relationships.
						throw new Exception("Unknown action type");
				}
				morphaeSource.addRelationship(morphae);
			}

			var applyResult = morphaeSource.apply();
			if (applyResult.isError())
			{
				throw new Exception(applyResult.getErrorString());
			}
		}

		public static bool IsAddedToPoly(Aras.IOM.Innovator innovator, string polymorphic, string polysource)
		{
			var morphaeQuery = innovator.newItem("Morphae", "get");
			// Only the id is selected, since the method only counts the matching rows.
			morphaeQuery.setAttribute("select", EsConstants.PropertyId);
			morphaeQuery.setProperty(EsConstants.PropertySourceId, polymorphic);
			morphaeQuery.setProperty(EsConstants.PropertyRelatedId, polysource);
			var result = morphaeQuery.apply();

			return result.getItemCount() > 0;
		}
	}
}
