/*
 * Finds the derived relationships that active domain definitions reach through subdomain policies,
 * grouped by destination item type. Ask first checks that the needed item types and properties
 * exist in the item type and property caches. Any miss sets a flag that makes this and every later
 * call on the instance return null. On the first successful call, one SQL read fills a dictionary
 * that later calls reuse without refreshing. Each lookup then returns the list for the context's
 * destination item type id, or null when that type has none.
 */
namespace Aras.Server.Core.AccessControl.Domain
{
    using System;
    using System.Collections.Generic;
    using Aras.Server.Core.Abstractions.Internal;
    using Aras.Server.Core.DBClasses;

    internal sealed class SqlDerivedRelationshipInfoUnderDomainAccessControlQuery : IQuery<DerivedRelationshipInfoUnderDomainAccessControlContext, List<DerivedRelationshipInfo>>
    {
        /// <summary>
        /// DISTINCT includes the domain id. A relationship linked from two active domains therefore
        /// gives two rows, and it appears twice in its list.
        /// </summary>
        private const string FindDerivedRelationshipsByDestinationItemTypeQuery =
@"SELECT DISTINCT 
	domainDefinition.ID,
	subdomainPolicy.DR_RELATIONSHIP_ID,
	derivedRelationship.DESTINATION_ITEMTYPE_ID,
	derivedRelationship.IMPLEMENTATION_QUERY,
	derivedRelationship.DEPARTURE_ITEMTYPE_ID
FROM innovator.DAC_DOMAINDEFINITION AS domainDefinition
	JOIN innovator.DAC_SUBDOMAINPOLICY AS subdomainPolicy ON subdomainPolicy.SOURCE_ID = domainDefinition.ID
	JOIN innovator.DR_RELATIONSHIP AS derivedRelationship ON derivedRelationship.ID = subdomainPolicy.DR_RELATIONSHIP_ID
WHERE domainDefinition.STATE = N'Active'
ORDER BY domainDefinition.ID";

        private readonly IDatabase _database;
        private readonly ICacheItemType _cacheItemType;
        private readonly ICacheProperties _cacheProperties;

        /// <summary>
        /// Once this flag is set, it is never cleared. Later calls skip both the metadata checks
        /// and the database read.
        /// </summary>
        private bool _isMetadataUnavailable;
        /// <summary>
        /// This dictionary is filled on first use and then kept for the life of the instance. It
        /// uses the default case-sensitive string keys.
        /// </summary>
        private Dictionary<string, List<DerivedRelationshipInfo>> _derivedRelationshipIdsByItemTypeId;

        public SqlDerivedRelationshipInfoUnderDomainAccessControlQuery(ICacheItemType cacheItemType, ICacheProperties cacheProperties, IDatabase database)
        {
            this._cacheItemType = cacheItemType;
            this._cacheProperties = cacheProperties;
            this._database = database;
        }

        public List<DerivedRelationshipInfo> Ask(DerivedRelationshipInfoUnderDomainAccessControlContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }

            // The checks stop at the first missing item type or property, so the later lookups do
            // not run.
            if (this._isMetadataUnavailable
                || !this.IsDomainDefinitionItemTypeExists()
                || !this.IsSubdomainPolicyItemTypeExists()
                || !this.IsSubdomainPolicyItemTypePropertyExists("dr_relationship_id")
                || !this.IsDerivedRelationshipItemTypeExists()
                || !this.IsDerivedRelationshipItemTypePropertyExists("implementation_query")
                || !this.IsDerivedRelationshipFamilyItemTypePropertyExists("drs_persistent_type"))
            {
                this._isMetadataUnavailable = true;
                return null;
            }

            if (this._derivedRelationshipIdsByItemTypeId == null)
            {
                var derivedRelationshipIdsByItemTypeId = new Dictionary<string, List<DerivedRelationshipInfo>>();
                var emptyParameters = new InnovatorDBCommandParameterCollection();
                IInnovatorDataSet derivedRelationshipRows = this._database.InnDatabase.ExecuteSelectCommand(
                    SqlDerivedRelationshipInfoUnderDomainAccessControlQuery.FindDerivedRelationshipsByDestinationItemTypeQuery,
                    emptyParameters);
                foreach (IInnovatorDataSet derivedRelationshipRow in derivedRelationshipRows.Enumerate())
                {
                    // The direct cast throws if this column is DBNull or not a string. The later
                    // columns use as, so a DBNull value there becomes null.
                    var destinationItemTypeId = (string)derivedRelationshipRow["DESTINATION_ITEMTYPE_ID"];
                    if (!derivedRelationshipIdsByItemTypeId.ContainsKey(destinationItemTypeId))
                    {
                        derivedRelationshipIdsByItemTypeId.Add(destinationItemTypeId, new List<DerivedRelationshipInfo>());
                    }

                    string drRelationshipId = (string)derivedRelationshipRow["DR_RELATIONSHIP_ID"];
                    string implementationQuery = derivedRelationshipRow["IMPLEMENTATION_QUERY"] as string;
                    string departureItemTypeId = derivedRelationshipRow["DEPARTURE_ITEMTYPE_ID"] as string;
                    derivedRelationshipIdsByItemTypeId[destinationItemTypeId].Add(new DerivedRelationshipInfo(drRelationshipId, implementationQuery, departureItemTypeId, destinationItemTypeId));
                }

                this._derivedRelationshipIdsByItemTypeId = derivedRelationshipIdsByItemTypeId;
            }

            // Both this branch and the metadata branch return null, not an empty list. The list
            // returned below is the cached instance itself, so a caller that changes it changes
            // later results.
            if (!this._derivedRelationshipIdsByItemTypeId.ContainsKey(context.DestinationItemTypeId))
            {
                return null;
            }

            return this._derivedRelationshipIdsByItemTypeId[context.DestinationItemTypeId];
        }

        private bool IsDomainDefinitionItemTypeExists()
        {
            return this.IsItemTypeExists("dac_DomainDefinition");
        }

        private bool IsSubdomainPolicyItemTypeExists()
        {
            return this.IsItemTypeExists("dac_SubdomainPolicy");
        }

        private bool IsDerivedRelationshipItemTypeExists()
        {
            return this.IsItemTypeExists("dr_Relationship");
        }

        private bool IsSubdomainPolicyItemTypePropertyExists(string propertyName)
        {
            return this.IsItemTypePropretyExists("dac_SubdomainPolicy", propertyName);
        }

        private bool IsDerivedRelationshipItemTypePropertyExists(string propertyName)
        {
            return this.IsItemTypePropretyExists("dr_Relationship", propertyName);
        }

        private bool IsDerivedRelationshipFamilyItemTypePropertyExists(string propertyName)
        {
            return this.IsItemTypePropretyExists("dr_RelationshipFamily", propertyName);
        }

        /// <summary>
        /// Looks the type up by name in the item type cache. A null result means the type is not
        /// defined.
        /// </summary>
        private bool IsItemTypeExists(string itemTypeName)
        {
            return this._cacheItemType.TryGetItemType(CriteriaType.Name, itemTypeName) != null;
        }

        /// <summary>
        /// Property names match case-insensitively. A missing item type or a null properties cache
        /// gives false, and the loop scans every property even after a match.
        /// </summary>
        private bool IsItemTypePropretyExists(string itemTypeName, string propertyName)
        {
            ItemTypeInfo itemType = this._cacheItemType.TryGetItemType(
                CriteriaType.Name,
                itemTypeName);

            PropertiesList propertyList = null;
            if (itemType != null && this._cacheProperties != null)
            {
                propertyList = this._cacheProperties.GetPropertiesList(itemType.Id);
            }

            bool result = false;

            if (propertyList != null)
            {
                foreach (PropertyInfo property in propertyList)
                {
                    if (string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                    {
                        result = true;
                    }
                }
            }

            return result;
        }
    }
}
