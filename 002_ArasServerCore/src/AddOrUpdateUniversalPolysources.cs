/*
 * Updates Morphae relationship rows after an item's lifecycle promotion. For each item promoted to
 * "Persisting", it reads that dr_RelationshipFamily's dr_FamilyElement rows and each referenced
 * dr_Relationship's departure and destination ItemType ids, then merges Morphae rows for them
 * under two fixed ItemTypes in one AML batch. For each item promoted to "Preliminary", it walks
 * the same way but keeps only ItemType ids that no Active or Persisting family still uses, and
 * deletes their Morphae rows. Morphae ids come from hashing, so merge and delete reach the same
 * row for a given pair. The Collect methods fill the four id sets and ProcessPolysources reads
 * them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Text;
using System.Xml;
using Aras.Cryptography;
using static Aras.Cryptography.HashAlgorithmProvider;

namespace Aras.Server.Core
{
    internal class AddOrUpdateUniversalPolysources : IInternalMethod
    {
        /// <summary>
        /// IOM entry point built from the server connection; every query and the final AML apply go
        /// through it.
        /// </summary>
        private readonly Aras.IOM.Innovator _innovator;
        /// <summary>
        /// Distinct departure and destination ItemType ids, filled by CollectItemTypeIds; a HashSet
        /// means an ItemType reached through several relationships gets one Morphae edit.
        /// </summary>
        private readonly HashSet<string> _departureItemTypeIds = new HashSet<string>();
        private readonly HashSet<string> _destinationItemTypeIds = new HashSet<string>();
        /// <summary>
        /// Ids picked for deletion, filled by CollectItemTypeIdsToRemove only when no Active or
        /// Persisting family still references the ItemType.
        /// </summary>
        private readonly HashSet<string> _departureItemTypeIdsToRemove = new HashSet<string>();
        private readonly HashSet<string> _destinationItemTypeIdsToRemove = new HashSet<string>();

        public AddOrUpdateUniversalPolysources(Aras.IOM.IServerConnection serverConnection)
        {
            _innovator = new Aras.IOM.Innovator(serverConnection);
        }

        public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
        {
            // Any event other than an after-promote is ignored without output.
            if (!(eventData is OnAfterPromoteEventArgs args))
            {
                return;
            }

            // Keys of ItemTransitions are item ids; all "Persisting" promotions are processed
            // before any "Preliminary" ones, and ToList takes the keys before the side-effecting
            // calls run.
            args.ItemTransitions
                .Where(i => IsPromoteToPersisting(i.Value))
                .Select(p => p.Key)
                .ToList()
                .ForEach(CreatePolysources);
            
            args.ItemTransitions
                .Where(i => IsPromoteToPreliminary(i.Value))
                .Select(p => p.Key)
                .ToList()
                .ForEach(RemovePolysources);
        }

        /// <summary>
        /// Collection must run first, because ProcessPolysources only reads the sets that
        /// CollectItemTypeIds has just filled.
        /// </summary>
        private void CreatePolysources(string id)
        {
            CollectItemTypeIds(id);
            ProcessPolysources(_departureItemTypeIds, _destinationItemTypeIds, "merge");
        }

        private void RemovePolysources(string id)
        {
            CollectItemTypeIdsToRemove(id);
            ProcessPolysources(_departureItemTypeIdsToRemove, _destinationItemTypeIdsToRemove, "delete");
        }

        /// <summary>
        /// Builds one AML document: for each id, an edit of a fixed ItemType whose Relationships
        /// hold one Morphae item with the given action. The document is sent in a single applyAML
        /// call, and an error response becomes an InnovatorServerException carrying the response
        /// text. With both sets empty the document is just "&lt;AML&gt;&lt;/AML&gt;".
        /// </summary>
        private void ProcessPolysources(HashSet<string> departureItemTypes, HashSet<string> destinationItemTypes, string action)
        {
            // The second placeholder is filled with the literal "{0}", so the result is itself a
            // format string, e.g. for "merge": <Item type="Morphae" action="merge" id="{0}">,
            // completed later with each Morphae id.
            string morphaeItemTemplate = string.Format(CultureInfo.InvariantCulture, "<Item type=\"Morphae\" action=\"{0}\" id=\"{1}\">", action, "{0}");

            StringBuilder query = new StringBuilder("<AML>");

            foreach (string id in departureItemTypes)
            {
                // The id is deterministic: the same "DEPARTURE" and ItemType id always give the
                // same Morphae id, so repeated merges hit one row and a later delete finds it. The
                // different prefix keeps a destination row for the same ItemType distinct.
                string morphaeItemId = SecurityElement.Escape(CalculateMorphaeItemId("DEPARTURE", id));

                query.Append("<Item type=\"ItemType\" id=\"0FA846C0B45C4AE89B6659C4A99B78C2\" action=\"edit\" doGetItem=\"0\">");
                query.Append("<Relationships>");
                query.Append(string.Format(CultureInfo.InvariantCulture, morphaeItemTemplate, SecurityElement.Escape(morphaeItemId)));
                // source_id points the Morphae row at the same fixed ItemType that the enclosing
                // edit targets.
                query.Append("<source_id keyed_name=\"unidr_Departure\">0FA846C0B45C4AE89B6659C4A99B78C2</source_id>");
                // related_id is the collected ItemType id, escaped because it comes from query
                // results.
                query.Append(string.Format(CultureInfo.InvariantCulture, "<related_id>{0}</related_id>", SecurityElement.Escape(id)));
                query.Append("</Item></Relationships></Item>");
            }

            foreach (string id in destinationItemTypes)
            {
                string morphaeItemId = SecurityElement.Escape(CalculateMorphaeItemId("DESTINATION", id));

                query.Append("<Item type=\"ItemType\" id=\"8B32420C8DAF465AB593550730AA1C0F\" action=\"edit\" doGetItem=\"0\">");
                query.Append("<Relationships>");
                query.Append(string.Format(CultureInfo.InvariantCulture, morphaeItemTemplate, SecurityElement.Escape(morphaeItemId)));
                query.Append("<source_id keyed_name=\"unidr_Destination\">8B32420C8DAF465AB593550730AA1C0F</source_id>");
                query.Append(string.Format(CultureInfo.InvariantCulture, "<related_id>{0}</related_id>", SecurityElement.Escape(id)));
                query.Append("</Item></Relationships></Item>");
            }

            query.Append("</AML>");
            Aras.IOM.Item response = _innovator.applyAML(query.ToString());
            if (response.isError())
            {
                throw new InnovatorServerException(response.ToString());
            }
        }

        /// <summary>
        /// Makes one get for the family by id with its dr_FamilyElement relationships, selecting
        /// only dr_relationship_id, then one get per element for its dr_Relationship, so a family
        /// with N elements costs N+1 requests. Any error throws at once, after earlier
        /// relationships have already been added to the sets.
        /// </summary>
        private void CollectItemTypeIds(string id)
        {
            Aras.IOM.Item relationshipFamily = _innovator.newItem("dr_RelationshipFamily", "get");
            relationshipFamily.setID(id);
            relationshipFamily.setAttribute("select", "id");

            Aras.IOM.Item familyElementItem = _innovator.newItem("dr_FamilyElement", "get");
            familyElementItem.setAttribute("select", "dr_relationship_id");
            relationshipFamily.addRelationship(familyElementItem);

            relationshipFamily = relationshipFamily.apply();
            if (relationshipFamily.isError())
            {
                throw new InnovatorServerException(relationshipFamily.getErrorString());
            }

            Aras.IOM.Item familyElements = relationshipFamily.getRelationships("dr_FamilyElement");

            for (int i = 0; i < familyElements.getItemCount(); i++)
            {
                string relationshipId = familyElements.getItemByIndex(i).getProperty("dr_relationship_id");
                Aras.IOM.Item relationship = _innovator.newItem("dr_Relationship", "get");
                relationship.setID(relationshipId);
                relationship.setAttribute("select", "id, departure_itemtype_id, destination_itemtype_id");

                relationship = relationship.apply();
                if (relationship.isError())
                {
                    throw new InnovatorServerException(relationship.getErrorString());
                }

                // HashSet.Add ignores an id already present, so shared ItemTypes collapse to one
                // entry.
                _departureItemTypeIds.Add(relationship.getProperty("departure_itemtype_id"));
                _destinationItemTypeIds.Add(relationship.getProperty("destination_itemtype_id"));
            }
        }

        /// <summary>
        /// Follows the same family-to-relationship walk as CollectItemTypeIds but filters each
        /// ItemType id through IsUsedInOtherActiveRelationahipFamily, so an ItemType still used
        /// elsewhere keeps its Morphae row.
        /// </summary>
        private void CollectItemTypeIdsToRemove(string id)
        {
            Aras.IOM.Item relationshipFamily = _innovator.newItem("dr_RelationshipFamily", "get");
            relationshipFamily.setID(id);
            relationshipFamily.setAttribute("select", "id");

            Aras.IOM.Item familyElementItem = _innovator.newItem("dr_FamilyElement", "get");
            familyElementItem.setAttribute("select", "dr_relationship_id");
            relationshipFamily.addRelationship(familyElementItem);

            relationshipFamily = relationshipFamily.apply();
            if (relationshipFamily.isError())
            {
                throw new InnovatorServerException(relationshipFamily.getErrorString());
            }

            Aras.IOM.Item familyElements = relationshipFamily.getRelationships("dr_FamilyElement");

            for (int i = 0; i < familyElements.getItemCount(); i++)
            {
                string relationshipId = familyElements.getItemByIndex(i).getProperty("dr_relationship_id");
                Aras.IOM.Item relationship = _innovator.newItem("dr_Relationship", "get");
                relationship.setID(relationshipId);
                relationship.setAttribute("select", "id, departure_itemtype_id, destination_itemtype_id");

                relationship = relationship.apply();
                if (relationship.isError())
                {
                    throw new InnovatorServerException(relationship.getErrorString());
                }

                string departure_itemtype_id = relationship.getProperty("departure_itemtype_id");
                string destination_itemtype_id = relationship.getProperty("destination_itemtype_id");

                // Departure and destination ids are checked separately, each against its own
                // column, so one side can be removed while the other stays.
                if (!IsUsedInOtherActiveRelationahipFamily("departure_itemtype_id", departure_itemtype_id))
                {
                    _departureItemTypeIdsToRemove.Add(departure_itemtype_id);
                }
                if (!IsUsedInOtherActiveRelationahipFamily("destination_itemtype_id", destination_itemtype_id))
                {
                    _destinationItemTypeIdsToRemove.Add(destination_itemtype_id);
                }
            }
        }

        /// <summary>
        /// Asks for any dr_RelationshipFamily in state Active or Persisting that has a
        /// dr_FamilyElement whose dr_relationship_id points to a dr_Relationship whose criteria
        /// column equals criteriaId. It returns false only when the result is an error with code
        /// "0"; a found item or any other error returns true, so the ItemType is not scheduled for
        /// removal.
        /// </summary>
        private bool IsUsedInOtherActiveRelationahipFamily(string criteria, string criteriaId)
        {
            Aras.IOM.Item relationshipFamily = _innovator.newItem("dr_RelationshipFamily", "get");
            relationshipFamily.setAttribute("select", "id");
            // With the "in" condition the value is a quoted, comma-separated list, so both states
            // match.
            relationshipFamily.setProperty("state", "'Active','Persisting'");
            relationshipFamily.setPropertyAttribute("state", "condition", "in");

            Aras.IOM.Item familyElementItem = _innovator.newItem("dr_FamilyElement", "get");
            familyElementItem.setAttribute("select", "dr_relationship_id");
            Aras.IOM.Item relationship = _innovator.newItem("dr_Relationship", "get");
            relationship.setProperty(criteria, criteriaId);
            relationship.setAttribute("select", "id");
            // setPropertyItem nests the dr_Relationship query as the match condition on
            // dr_relationship_id.
            familyElementItem.setPropertyItem("dr_relationship_id", relationship);
            relationshipFamily.addRelationship(familyElementItem);

            relationshipFamily = relationshipFamily.apply();
            if (relationshipFamily.isError() && relationshipFamily.getErrorCode() == "0")
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Ordinal comparison: the target state name must match "Persisting" exactly, including
        /// case.
        /// </summary>
        private static bool IsPromoteToPersisting(LifeCycleTransitionInfo info)
        {
            return string.Equals(info.ToState.Name, "Persisting", StringComparison.Ordinal);
        }

        private static bool IsPromoteToPreliminary(LifeCycleTransitionInfo info)
        {
            return string.Equals(info.ToState.Name, "Preliminary", StringComparison.Ordinal);
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of the name and of the ItemType id separately with XxHash64. Each
        /// 8-byte hash becomes "XX-XX-XX-XX-XX-XX-XX-XX" through BitConverter.ToString. After
        /// concatenating the two and removing the hyphens, the id has 32 uppercase hex characters,
        /// the same shape as the ids this file uses.
        /// </summary>
        private static string CalculateMorphaeItemId(string polysourceName, string itemTypeId)
        {
            IHashAlgorithm hasher = new HashAlgorithmProvider().CreateXxHash64Algorithm();

            string polysourceNameHash = BitConverter.ToString(hasher.ComputeHash(Encoding.UTF8.GetBytes(polysourceName)));
            string itemTypeIdHash = BitConverter.ToString(hasher.ComputeHash(Encoding.UTF8.GetBytes(itemTypeId)));

            string morphaeItemId = $"{polysourceNameHash}{itemTypeIdHash}".Replace("-", string.Empty);

            return morphaeItemId;
        }
    }
}
