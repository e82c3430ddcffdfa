/*
 * Adds or removes Morphae relationships of three fixed ItemTypes, whose ids are written inline.
 * Callers fill the three public id lists first. Apply then sends one ItemType edit per non-empty
 * list, and every failed apply becomes an Exception carrying the server's error string.
 * IsAddedToPoly checks whether one such link already exists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Aras.IOM;

namespace Aras.Server.Core
{
    internal class PolymorphicQueue
    {
        public void Apply(ItemObjectContext context, string action)
        {
            if (DocumentTypes.Count > 0)
            {
                // Each list is paired with its own fixed ItemType id, and the same action is
                // applied to all three lists.
                ModifyPolymorphic(context.Innovator, DocumentTypes, "EFC5E36233D541FDA5B23B7BD374653C", action);
            }
            if (ElementTypes.Count > 0)
            {
                ModifyPolymorphic(context.Innovator, ElementTypes, "FC1A83F673B542C7AC8EEC29F25C602E", action);
            }
            if (PropertyTypes.Count > 0)
            {
                ModifyPolymorphic(context.Innovator, PropertyTypes, "D003393AB1E447B3A8D3B274CAA70F69", action);
            }
        }

        /// <summary>
        /// Removes every Morphae row whose related_id is in itemTypeIds. The request runs under the
        /// second and third ids that Apply uses.
        /// </summary>
        public static void ApplyUntypedDelete(ItemObjectContext context, IEnumerable<string> itemTypeIds)
        {
            var polymorph = context.Innovator.newItem("ItemType", "edit");
            polymorph.setAttribute("idlist", string.Format(CultureInfo.InvariantCulture, "{0},{1}", "FC1A83F673B542C7AC8EEC29F25C602E", "D003393AB1E447B3A8D3B274CAA70F69"));

            var morphae = context.Innovator.newItem("Morphae", "delete");
            // Quotes are doubled inside each id. For example, ids a and b'c give "[related_id] in
            // ('a','b''c')".
            morphae.setAttribute("where", string.Format(CultureInfo.InvariantCulture, "[related_id] in ('{0}')", string.Join("','", itemTypeIds.Select(id => id?.Replace("'", "''")))));
            polymorph.addRelationship(morphae);

            var applyResult = polymorph.apply();
            if (applyResult.isError())
            {
                throw new Exception(applyResult.getErrorString());
            }
        }

        /// <summary>
        /// Only "add" and "delete" are accepted, and any other action throws before anything is
        /// applied. An empty itemTypes still applies an edit that has no relationships.
        /// </summary>
        public static void ModifyPolymorphic(Innovator innovator, IEnumerable<string> itemTypes, string polymorphicId, string action)
        {
            Item polymorph = innovator.newItem("ItemType", "edit");
            polymorph.setID(polymorphicId);
            foreach (var typeId in itemTypes)
            {
                Item morphae = innovator.newItem("Morphae", action);
                switch (action)
                {
                    case "add":
                        morphae.setProperty("related_id", typeId);
                        break;
                    case "delete":
                        morphae.setAttribute("where", string.Format(CultureInfo.InvariantCulture, "({0}='{1}')", "related_id", typeId?.Replace("'", "''")));
                        break;
                    default:
                        throw new Exception("Unknown action type");
                }
                polymorph.addRelationship(morphae);
            }
            var applyResult = polymorph.apply();
            if (applyResult.isError())
            {
                throw new Exception(applyResult.getErrorString());
            }
        }

        /// <summary>
        /// Returns true when at least one Morphae row links polymorphic as source to polysource as
        /// related item. The query selects only the id.
        /// </summary>
        public static bool IsAddedToPoly(Innovator innovator, string polymorphic, string polysource)
        {
            Item item = innovator.newItem("Morphae", "get");
            item.setAttribute("select", "id");
            item.setProperty("source_id", polymorphic);
            item.setProperty("related_id", polysource);
            return item.apply().getItemCount() > 0;
        }

        /// <summary>
        /// Ids collected for Apply. The lists are readonly, but their contents can still be
        /// changed.
        /// </summary>
        public readonly List<string> DocumentTypes = new List<string>();
        public readonly List<string> ElementTypes = new List<string>();
        public readonly List<string> PropertyTypes = new List<string>();
    }
}
