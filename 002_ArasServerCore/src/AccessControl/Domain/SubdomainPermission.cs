/*
 * Holds one compiled subdomain permission row and the query-definition XML template used to
 * describe a condition on departure items.
 */
namespace Aras.Server.Core.AccessControl.Domain
{
    internal class SubdomainPermission
    {
        /// <summary>
        /// The {0} placeholder receives filter XML inside the Departure query item's filter_xml.
        /// The Departure reference has no parent, so Departure is the root, and Destination is
        /// joined as its child. The template has no other braces, so string formatting fills only
        /// {0}.
        /// </summary>
        public const string QueryDefinitionTemplate = @"<Item type=""qry_QueryDefinition"">
	<Relationships>
		<Item type=""qry_QueryItem"">
			<item_type>0FA846C0B45C4AE89B6659C4A99B78C2</item_type>
			<alias>Departure</alias>
			<ref_id>89B61DF8C9D04FA689BF3C01E934E0D7</ref_id>
			<filter_xml>{0}</filter_xml>
		</Item>
		<Item type=""qry_QueryItem"">
			<alias>Destination</alias>
			<item_type>8B32420C8DAF465AB593550730AA1C0F</item_type>
			<ref_id>11BB8EB866DB47AC858B39845CACC733</ref_id>
		</Item>
		<Item type=""qry_QueryReference"">
			<child_ref_id>89B61DF8C9D04FA689BF3C01E934E0D7</child_ref_id>
		</Item>
		<Item type=""qry_QueryReference"">
			<child_ref_id>11BB8EB866DB47AC858B39845CACC733</child_ref_id>
			<parent_ref_id>89B61DF8C9D04FA689BF3C01E934E0D7</parent_ref_id>
			<ref_id>87D239DCABEC4BF5B6C6B1FDDEFD6A0C</ref_id>
		</Item>
	</Relationships>
</Item>";

        /// <summary>
        /// SUBDOMAIN_PERMISSION ID
        /// </summary>
        public string Id { get; }
        /// <summary>
        /// DR_RELATIONSHIP ID
        /// </summary>
        public string DerivedRelationshipId { get; }
        /// <summary>
        /// The properties below sit beside the documented ids above and are read by consumers of
        /// this row.
        /// </summary>
        public string SubdomainPermissionId { get; }
        public string DestinationLcStateId { get; }
        public string DeparturePermissionId { get; }
        public string SortOrder { get; }

        /// <summary>
        /// Values are stored as given, with no validation, so any of them may be null.
        /// </summary>
        public SubdomainPermission(string id, string derivedRelationshipId, string subdomainPermissionId, string destinationLcStateId, string departurePermissionId, string sortOrder)
        {
            Id = id;
            DerivedRelationshipId = derivedRelationshipId;
            SubdomainPermissionId = subdomainPermissionId;
            DestinationLcStateId = destinationLcStateId;
            DeparturePermissionId = departurePermissionId;
            SortOrder = sortOrder;
        }
    }
}
