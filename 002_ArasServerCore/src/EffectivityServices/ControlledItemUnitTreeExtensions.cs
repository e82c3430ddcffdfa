/*
 * Turns returned item nodes into controlled item units and links them into a forest, where a unit
 * becomes a child of every unit whose related-item value equals its source_id.
 * ConvertToControlledItemsUnits pairs each node with the regulator nodes that a caller-supplied
 * selector picks from it. ConstructTreeAndGetRootsBasedOnSourceRelatedRelations then indexes the
 * units by both values, fills each parent's SubUnits in place and returns the units left without a
 * parent as roots.
 */
namespace Aras.Server.Core.EffectivityServices
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml;

    #endregion

    internal static class ControlledItemUnitTreeExtensions
    {
        /// <summary>
        /// Because this is an iterator, the argument checks and the id check run only when the
        /// result is enumerated, not at the call. Each enumeration calls the selector again and
        /// constructs new units.
        /// </summary>
        internal static IEnumerable<ControlledItemUnit> ConvertToControlledItemsUnits(this IEnumerable<XmlNode> controlledItemNodes, Func<XmlNode, IEnumerable<XmlNode>> regulatorsNodesSelector)
        {
            if (controlledItemNodes == null)
            {
                throw new ArgumentNullException("controlledItemNodes");
            }

            if (regulatorsNodesSelector == null)
            {
                throw new ArgumentNullException("regulatorsNodesSelector");
            }

            foreach (XmlNode controlledItemUnitStructuredNodeRoot in controlledItemNodes)
            {
                var itemId = BaseXml.GetNodeElement(controlledItemUnitStructuredNodeRoot, "id");
                // A node with no id ends the enumeration with ArgumentException, after any units
                // already yielded.
                if (string.IsNullOrEmpty(itemId))
                {
                    throw new ArgumentException($"The 'id' attribute/property is not found in: '{controlledItemUnitStructuredNodeRoot.OuterXml}'");
                }

                yield return new ControlledItemUnit(
                    controlledItemUnitStructuredNodeRoot,
                    regulatorsNodesSelector(controlledItemUnitStructuredNodeRoot));
            }
        }

        /// <summary>
        /// Returns the roots of the built forest. When no unit has a value for
        /// binderRelatedPropertyName, it returns every input unit, unlinked.
        /// </summary>
        internal static HashSet<ControlledItemUnit> ConstructTreeAndGetRootsBasedOnSourceRelatedRelations(this IEnumerable<ControlledItemUnit> controlledItemUnits, string binderRelatedPropertyName)
        {
            if (controlledItemUnits == null)
            {
                throw new ArgumentNullException("controlledItemUnits");
            }

            if (string.IsNullOrEmpty(binderRelatedPropertyName))
            {
                throw new ArgumentNullException("binderRelatedPropertyName");
            }

            var baseItemIdToItemUnitsDictionary = new Dictionary<string, HashSet<ControlledItemUnit>>();
            var relatedItemIdToItemUnitsDictionary = new Dictionary<string, HashSet<ControlledItemUnit>>();
            foreach (var itemUnit in controlledItemUnits)
            {
                var itemUnitNode = itemUnit.ControlledItemNode;
                var relatedItemId = BaseXml.GetNodeElement(itemUnitNode, binderRelatedPropertyName);
                // Units with an empty related value enter neither index. Once linking takes place
                // they are neither roots nor children, so they fall out of the result. A unit that
                // has a related value but no source_id throws.
                if (!string.IsNullOrEmpty(relatedItemId))
                {
                    relatedItemIdToItemUnitsDictionary.GetOrCreateValue(relatedItemId).Add(itemUnit);
                    var baseItemId = BaseXml.GetNodeElement(itemUnitNode, "source_id");
                    if (!string.IsNullOrEmpty(baseItemId))
                    {
                        baseItemIdToItemUnitsDictionary.GetOrCreateValue(baseItemId).Add(itemUnit);
                    }
                    else
                    {
                        throw new ArgumentException($"The 'source_id' property is null or empty: '{itemUnitNode.OuterXml}'");
                    }
                }
            }

            HashSet<ControlledItemUnit> rootUnits;
            if (baseItemIdToItemUnitsDictionary.Keys.Any() && relatedItemIdToItemUnitsDictionary.Keys.Any())
            {
                rootUnits = new HashSet<ControlledItemUnit>();

                var alreadyAssociatedParentChildDictionary = new Dictionary<ControlledItemUnit, HashSet<ControlledItemUnit>>();
                // Example: A has source_id 1 and related 2, and B has source_id 2 and related 3.
                // Key 1 matches no unit's related value, so A becomes a root. Key 2 matches A's
                // related value, so B joins A.SubUnits. The roots are {A}.
                foreach (var controlledItemIdToUnitsPair in baseItemIdToItemUnitsDictionary)
                {
                    var controlledItemId = controlledItemIdToUnitsPair.Key;
                    var unitsBySourceId = controlledItemIdToUnitsPair.Value;

                    HashSet<ControlledItemUnit> unitByRelatedId;
                    relatedItemIdToItemUnitsDictionary.TryGetValue(controlledItemId, out unitByRelatedId);

                    foreach (var controlledItemUnit in unitsBySourceId)
                    {
                        if (unitByRelatedId != null)
                        {
                            foreach (var parentControlledItemUnit in unitByRelatedId)
                            {
                                // The child's recorded children are searched for the would-be
                                // parent. Finding it means the two units name each other, so the
                                // pair is reported with both related values instead of being
                                // linked.
                                if (alreadyAssociatedParentChildDictionary.GetOrCreateValue(controlledItemUnit).Contains(parentControlledItemUnit))
                                {
                                    throw new InnovatorServerException($"The structure contains circular references. \r\nPlease check dependency between items: '{BaseXml.GetNodeElement(parentControlledItemUnit.ControlledItemNode, binderRelatedPropertyName)}'\r\nand '{BaseXml.GetNodeElement(controlledItemUnit.ControlledItemNode, binderRelatedPropertyName)}'");
                                }

                                // A unit matched by several related values gets several parents
                                // and sits in each parent's SubUnits.
                                parentControlledItemUnit.SubUnits.Add(controlledItemUnit);
                                alreadyAssociatedParentChildDictionary.GetOrCreateValue(parentControlledItemUnit).Add(controlledItemUnit);
                            }
                        }
                        else
                        {
                            rootUnits.Add(controlledItemUnit);
                        }
                    }
                }
            }
            else
            {
                rootUnits = new HashSet<ControlledItemUnit>(controlledItemUnits);
            }

            return rootUnits;
        }
    }
}
