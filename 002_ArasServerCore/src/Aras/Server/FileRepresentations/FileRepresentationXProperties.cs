/*
 * Keeps the xProperty definitions on the fr_Representation ItemType in step with the
 * characteristics attached to representation types, and strips undeclared xProperties from
 * submitted representation items. DefineXProperty links the xProperty to the ItemType unless it is
 * already linked and, when the xProperty is required, writes its default value into every existing
 * representation of that type. UndefineXProperty clears the value on that type's representations
 * when another type still uses the xProperty; otherwise it removes the link from the ItemType.
 * Error results from the server requests are raised as InnovatorServerException.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using Aras.IOM;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.FileRepresentations
{
    internal class FileRepresentationXProperties : IFileRepresentationXProperties
    {
        private readonly Innovator _innovator;
        private readonly ICacheItemType _cacheItemType;
        private readonly ICacheXProperties _cacheXProperties;
        private readonly IGetItem _getItem;
        private readonly IErrorLookup _errorLookup;
        private readonly ISecurityPermissions _secPermissions;

        /// <summary>
        /// Resolved through the item type cache each time it is read, not stored; it serves as the
        /// source_id of ItemType_xPropertyDefinition rows and as the id of the ItemType to edit.
        /// </summary>
        private string RepresentationItemTypeId => _cacheItemType.GetItemType(CriteriaType.Name, "fr_Representation").Id;

        public FileRepresentationXProperties(
            Innovator innovator,
            ICacheItemType cacheItemType,
            ICacheXProperties cacheXProperties,
            IGetItem getItem,
            IErrorLookup errorLookup,
            ISecurityPermissions secPermissions)
        {
            _innovator = innovator;
            _cacheItemType = cacheItemType;
            _cacheXProperties = cacheXProperties;
            _getItem = getItem;
            _errorLookup = errorLookup;
            _secPermissions = secPermissions;
        }

        /// <summary>
        /// Removes all xProperties from the Representation item that are not defined in the Representation Type.
        /// </summary>
        /// <param name="representationItem">Representation item.</param>
        /// <param name="representationType">Representation Type item.</param>
        public void FilterXProperties(Item representationItem, FileRepresentationTypeInfo representationType)
        {
            // The XPath is relative to the item's node, so it finds xp- children of this Item
            // element wherever it sits in the document.
            XmlNodeList xPropertiesSubmitted = representationItem.node.SelectNodes("*[starts-with(local-name(), 'xp-')]");

            // With no xp- children there is nothing to filter, so the cache is not consulted.
            if (xPropertiesSubmitted.Count == 0)
            {
                return;
            }

            // Names of the xProperties the representation type allows; ToList materializes them
            // once so the Contains check below does not re-run the cache query for each node.
            IEnumerable<string> xPropertyNames = _cacheXProperties.GetXProperties(representationType.AllowedXPropertyIds)
                .Select(xProperty => xProperty.Value.Name)
                .ToList();

            foreach (XmlNode node in xPropertiesSubmitted)
            {
                // The element's local name, including its xp- prefix, is compared as is with the
                // cached names using ordinal, case-sensitive string equality.
                string xPropertyName = node.LocalName;
                if (!xPropertyNames.Contains(xPropertyName))
                {
                    representationItem.removeProperty(xPropertyName);
                }
            }
        }

        /// <summary>
        /// Gets the CharacteristicInfo.
        /// </summary>
        /// <param name="characteristicId">Caracteristic Id.</param>
        /// <returns>CharacteristicInfo, which was loaded by IOM fr_RepType_Characteristic item.</returns>
        /// <exception cref="InnovatorServerException">
        ///   Thrown when IOM Item returns error.
        /// </exception>
        public CharacteristicInfo GetCharacteristicInfo(string characteristicId)
        {
            // Loads the characteristic from the server; its source_id is the representation type,
            // and its related item is the xProperty.
            Item characteristic = GetCharacteristic(characteristicId);
            string repTypeId = characteristic.getProperty("source_id");
            string xPropertyId = characteristic.getRelatedItemID();
            return new CharacteristicInfo(characteristicId, repTypeId, xPropertyId);
        }

        /// <summary>
        /// Builds the same info as the id overload, but from the given item's XML without a server
        /// call; source_id and related_id are read as related ids.
        /// </summary>
        public CharacteristicInfo GetCharacteristicInfo(Item characteristicItem)
        {
            string characteristicId = characteristicItem.getID();
            string repTypeId = _getItem.GetRelId(characteristicItem.node, "source_id");
            string xPropertyId = _getItem.GetRelId(characteristicItem.node, "related_id");
            return new CharacteristicInfo(characteristicId, repTypeId, xPropertyId);
        }

        public void DefineXProperty(CharacteristicInfo characteristicInfo)
        {
            string repTypeId = characteristicInfo.RepresentationTypeId;
            string xPropertyId = characteristicInfo.XPropertyId;

            // The link on the ItemType is made only once; if another representation type already
            // caused it, this step is skipped.
            if (!GetXPropertyIdsFromRepresentation().Contains(xPropertyId))
            {
                DefineXPropertyOnRepresentation(xPropertyId);
            }

            // Throws ItemNotFoundException if the xProperty is not among the cached explicit
            // xProperties of fr_Representation.
            PropertyInfo propertyInfo = GetXPropertyInfo(xPropertyId);

            // Only required xProperties are back-filled; an optional one stays unset on
            // representations that already exist.
            if (propertyInfo.IsRequired)
            {
                IList<string> representationIds = GetRepresentationsByType(repTypeId);

                if (representationIds.Count > 0)
                {
                    // The bulk edit runs inside the scope returned by GrantIdentity for
                    // FileRepresentationAdmin, which is disposed when the block ends, including on
                    // exception.
                    using (_secPermissions.GrantIdentity(SysIdentities.FileRepresentationAdmin))
                    {
                        DefineXPropertiesInExistingRepresentations(
                            representationIds,
                            propertyInfo.Name,
                            propertyInfo.DefaultValue);
                    }
                }
            }
        }

        public void UndefineXProperty(CharacteristicInfo characteristicInfo)
        {
            string repTypeId = characteristicInfo.RepresentationTypeId;
            string xPropertyId = characteristicInfo.XPropertyId;

            // If another representation type still has a characteristic for this xProperty, the
            // link on fr_Representation must stay, so only this type's representations lose their
            // value; otherwise the link itself is deleted.
            if (IsXPropertyDefinedForAnotherRepresentationType(repTypeId, xPropertyId))
            {
                // When this type has no representations, this branch changes nothing.
                IList<string> representationIds = GetRepresentationsByType(repTypeId);
                if (representationIds.Count > 0)
                {
                    PropertyInfo propertyInfo = GetXPropertyInfo(xPropertyId);
                    using (_secPermissions.GrantIdentity(SysIdentities.FileRepresentationAdmin))
                    {
                        UndefinedXPropertyInExistingRepresentations(
                            representationIds,
                            propertyInfo.Name);
                    }
                }
            }
            else
            {
                // In this branch only the ItemType relationship is deleted; values on existing
                // representations are not cleared first.
                UndefineXPropertyFromRepresentation(xPropertyId);
            }
        }

        /// <summary>
        /// Returns the xProperty Ids which are defined for the Representation ItemType
        /// </summary>
        /// <returns>xProperty Ids.</returns>
        /// <exception cref="InnovatorServerException">
        ///   Thrown when IOM Item returns error.
        /// </exception>
        private IEnumerable<string> GetXPropertyIdsFromRepresentation()
        {
            var innovator = _innovator;
            var xPropertyDefinitionIds = new List<string>();
            // Queries ItemType_xPropertyDefinition rows whose source is fr_Representation; the
            // nested xPropertyDefinition get limits each related item to its id.
            Item request = innovator.newItem("ItemType_xPropertyDefinition", "get");
            request.setAttribute("select", "related_id");
            request.setProperty("source_id", RepresentationItemTypeId);

            Item xProperty = request.createRelatedItem("xPropertyDefinition", "get");
            xProperty.setAttribute("select", "id");

            Item xPropertyDefinitions = request.apply();
            // Empty is checked before error, so a no-items result yields an empty list instead of
            // an exception.
            if (xPropertyDefinitions.isEmpty())
            {
                return xPropertyDefinitionIds;
            }

            if (xPropertyDefinitions.isError())
            {
                throw new InnovatorServerException(xPropertyDefinitions.dom);
            }
            else
            {
                int itemsCount = xPropertyDefinitions.getItemCount();
                for (int i = 0; i < itemsCount; i++)
                {
                    // Each relationship's related id is the xPropertyDefinition id, which
                    // DefineXProperty compares with the characteristic's xProperty id.
                    xPropertyDefinitionIds.Add(xPropertyDefinitions.getItemByIndex(i).getRelatedItemID());
                }

                return xPropertyDefinitionIds;
            }
        }

        /// <summary>
        /// Defines the xProperty on the Representation ItemType.
        /// </summary>
        /// <param name="xPropertyId">xProperty Id.</param>
        /// <exception cref="InnovatorServerException">
        ///   Thrown when IOM Item returns error.
        /// </exception>
        private void DefineXPropertyOnRepresentation(string xPropertyId)
        {
            var innovator = _innovator;
            // An edit on the ItemType with a nested add relationship links the xProperty in a
            // single request.
            Item itemType = innovator.newItem("ItemType", "edit");
            itemType.setID(RepresentationItemTypeId);

            Item xPropertyRelationship = itemType.createRelationship("ItemType_xPropertyDefinition", "add");
            xPropertyRelationship.setProperty("related_id", xPropertyId);

            Item result = itemType.apply();
            if (result.isError())
            {
                throw new InnovatorServerException(result.dom);
            }
        }

        /// <summary>
        /// Adds the default xProperty value in exsisting Representations.
        /// </summary>
        /// <param name="representationIds">Representation ids.</param>
        /// <param name="xPropertyName">xProperty properpty name.</param>
        /// <param name="xPropertyValue">xProperty default value.</param>
        /// <exception cref="InnovatorServerException">
        ///   Thrown when IOM Item returns error.
        /// </exception>
        private void DefineXPropertiesInExistingRepresentations(
            IEnumerable<string> representationIds,
            string xPropertyName,
            string xPropertyValue)
        {
            var innovator = _innovator;
            Item editPropertiesRequest = innovator.newItem("fr_Representation", "edit");
            // idlist applies one edit to all listed representations, e.g. ids A and B become
            // idlist "A,B".
            editPropertiesRequest.setAttribute("idlist", string.Join(",", representationIds));
            editPropertiesRequest.setProperty(xPropertyName, xPropertyValue);
            // The set attribute names explicit and value as the parts to write, and explicit is
            // set to 1 alongside the default value.
            editPropertiesRequest.setPropertyAttribute(xPropertyName, "set", "explicit|value");
            editPropertiesRequest.setPropertyAttribute(xPropertyName, "explicit", "1");
            Item result = editPropertiesRequest.apply();
            if (result.isError())
            {
                throw new InnovatorServerException(result.dom);
            }
        }

        /// <summary>
        /// Checks if the xProperty is defined for other FR Type.
        /// </summary>
        /// <param name="exceptRepresentationTypeId">FR Type id, where characteristic should be searched.</param>
        /// <param name="xPropertyId">xProperty Id.</param>
        /// <returns>True if the xProperty is defined for other FR Type, else false.</returns>
        /// <exception cref="InnovatorServerException">
        ///   Thrown when IOM Item returns error.
        /// </exception>
        private bool IsXPropertyDefinedForAnotherRepresentationType(string exceptRepresentationTypeId, string xPropertyId)
        {
            var innovator = _innovator;
            Item request = innovator.newItem("fr_RepType_Characteristic", "get");

            request.setAttribute("select", "related_id");
            // The ne condition turns source_id into a not-equal filter, so the given type's own
            // characteristics are excluded; for type T1 and xProperty X, only rows with related_id
            // X and a source_id other than T1 match.
            request.setProperty("source_id", exceptRepresentationTypeId);
            request.setPropertyCondition("source_id", "ne");
            request.setProperty("related_id", xPropertyId);

            request = request.apply();

            // An empty result means no other type uses the xProperty; empty is checked before
            // error, as in the other queries.
            if (request.isEmpty())
            {
                return false;
            }
            else if (request.isError())
            {
                throw new InnovatorServerException(request.dom);
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Removes xProperty from Representation.
        /// </summary>
        /// <param name="xPropertyId">xProperty Id.</param>
        /// <exception cref="InnovatorServerException">
        ///   Thrown when IOM Item returns error.
        /// </exception>
        private void UndefineXPropertyFromRepresentation(string xPropertyId)
        {
            var innovator = _innovator;
            Item request = innovator.newItem("ItemType_xPropertyDefinition", "delete");

            // The relationship is matched by its source and related ids through a where clause,
            // with single quotes doubled so each id stays inside its string literal, e.g. a'b
            // becomes a''b.
            request.setAttribute(
                "where",
                string.Format(
                    CultureInfo.InvariantCulture,
                    "({0}='{1}' and {2}='{3}')",
                    "source_id",
                    RepresentationItemTypeId?.Replace("'", "''"),
                    "related_id",
                    xPropertyId?.Replace("'", "''")));

            Item result = request.apply();

            if (result.isError())
            {
                throw new InnovatorServerException(result.dom);
            }
        }

        /// <summary>
        /// Removes the xProperty value in exsisting Representations.
        /// </summary>
        /// <param name="representationIds">Representation ids.</param>
        /// <param name="xPropertyName">xProperty properpty name.</param>
        /// <exception cref="InnovatorServerException">
        ///   Thrown when IOM Item returns error.
        /// </exception>
        private void UndefinedXPropertyInExistingRepresentations(
            IEnumerable<string> representationIds,
            string xPropertyName)
        {
            var innovator = _innovator;
            Item editPropertiesRequest = innovator.newItem("fr_Representation", "edit");
            editPropertiesRequest.setAttribute("idlist", string.Join(",", representationIds));
            // The reverse of the define step: the value is emptied, set names only explicit, and
            // explicit is set to 0.
            editPropertiesRequest.setProperty(xPropertyName, string.Empty);
            editPropertiesRequest.setPropertyAttribute(xPropertyName, "set", "explicit");
            editPropertiesRequest.setPropertyAttribute(xPropertyName, "explicit", "0");
            Item result = editPropertiesRequest.apply();
            if (result.isError())
            {
                throw new InnovatorServerException(result.dom);
            }
        }

        /// <summary>
        /// Gets the related Representation ids.
        /// </summary>
        /// <param name="representationTypeId">Representation Type id.</param>
        /// <returns>Representation ids.</returns>
        /// <exception cref="InnovatorServerException">
        ///   Thrown when IOM Item returns error.
        /// </exception>
        private List<string> GetRepresentationsByType(string representationTypeId)
        {
            var innovator = _innovator;
            var representationIds = new List<string>();
            Item request = innovator.newItem("fr_Representation", "get");
            request.setAttribute("select", "id");
            // Selects only the ids of representations whose representation_type_id matches.
            request.setProperty("representation_type_id", representationTypeId);

            Item representations = request.apply();
            // Empty is checked before error, so a type with no representations yields an empty
            // list, which both callers treat as nothing to edit.
            if (representations.isEmpty())
            {
                return representationIds;
            }

            if (representations.isError())
            {
                throw new InnovatorServerException(representations.dom);
            }
            else
            {
                int itemsCount = representations.getItemCount();
                for (int i = 0; i < itemsCount; i++)
                {
                    representationIds.Add(representations.getItemByIndex(i).getID());
                }

                return representationIds;
            }
        }

        /// <summary>
        /// Returns the fr_RepType_Characteristic item by Id.
        /// </summary>
        /// <param name="caracteristicId">fr_RepType_Characteristic id.</param>
        /// <returns>fr_RepType_Characteristic item.</returns>
        /// <exception cref="InnovatorServerException">
        ///   Thrown when IOM Item returns error.
        /// </exception>
        private Item GetCharacteristic(string caracteristicId)
        {
            var innovator = _innovator;
            Item request = innovator.newItem("fr_RepType_Characteristic", "get");
            request.setID(caracteristicId);
            request.setAttribute("select", "source_id,related_id");

            request = request.apply();

            // Unlike the list queries, there is no separate empty check; any error result is
            // thrown as is.
            if (request.isError())
            {
                throw new InnovatorServerException(request.dom);
            }
            else
            {
                return request;
            }
        }

        /// <summary>
        /// Searches the cached explicit xProperties of fr_Representation by id and returns the
        /// match as a PropertyInfo, whose Name, IsRequired and DefaultValue drive the define and
        /// undefine steps.
        /// </summary>
        private PropertyInfo GetXPropertyInfo(string xPropertyId)
        {
            ExplicitAllowedXProperty xProperty = _cacheItemType.GetItemType(CriteriaType.Name, "fr_Representation")
                .GetExplicitXProperties(_cacheXProperties)
                .FirstOrDefault(explicitXProperty => explicitXProperty.Id == xPropertyId);

            // A missing id throws ItemNotFoundException with the type xProperty and the searched
            // id.
            if (xProperty == null)
            {
                throw ItemNotFoundException.Create(_errorLookup, new FailedItemDetails("xProperty", CriteriaType.Id, xPropertyId));
            }

            return xProperty;
        }
    }
}
