/*
 * Holds the base metadata controller and several thin subclasses that serve client metadata by
 * type. On a get-item request, GetResponse asks the virtual BuildRequestDom for request XML and
 * runs it through ProcessSoapAction under the controller's SoapAction. It then returns a
 * JSON-capable cachable response backed by OData metadata from the call context caches. Otherwise
 * GetItemsMetadata packs the cache-date metadata for Type into a SOAP Result element. Subclasses
 * set Type after the base constructor and override BuildRequestDom or GetItemsMetadata to change
 * what is fetched.
 */
namespace Aras.Server.Core
{
    using System.Globalization;
    using System.Xml;
    using Aras.Server.Core.Abstractions.Internal;

    internal class IdentityRequestController : ItemTypeRequestController
    {
        internal IdentityRequestController(ICallContextInternal callContext, bool IfGetIdentity)
            : base(callContext, IfGetIdentity, "applyaml")
        {
            Type = "Identity";
        }
        /// <summary>
        /// Gets the Identity whose id is the escaped query id.
        /// </summary>
        protected override string BuildRequestDom()
        {
            return "<AML>" +
            "<Item type='" + Type + "' action='get'>" +
            "<id>" + System.Security.SecurityElement.Escape(CCO.ContextII.Request.Query["id"]) + "</id>" +
            "</Item>" +
            "</AML>";
        }
    }

		internal class ItemTypeRequestController : SoapActionRequestController
	{
		internal bool IfGetItem;
		/// <summary>
		/// Names the metadata kind used for cache-date lookups; it defaults to ItemType, and
		/// subclasses overwrite it in their constructors.
		/// </summary>
		internal string Type = ItemTypeName;
		internal string SoapAction;
		private const string ItemTypeName = "ItemType";

		/// <summary>
		/// Without an explicit action, the controller uses getitemtypeforclient.
		/// </summary>
		internal ItemTypeRequestController(ICallContextInternal callContext, bool ifGetItem)
			: this(callContext, ifGetItem, "getitemtypeforclient")
		{
		}

		internal ItemTypeRequestController(ICallContextInternal callContext, bool ifGetItem, string soapAction)
			: base(callContext)
		{
			IfGetItem = ifGetItem;
			SoapAction = soapAction;
		}

		protected override IResponse GetResponse()
		{
			XmlDocument metadata = null;
			// 31,104,000 (60 * 60 * 24 * 360), reduced to 0 below for marked ItemType results.
			var cacheTimeOut = 60 * 60 * 24 * 360;
			if (IfGetItem)
			{
				XmlDocument requestDom = BaseXml.CreateNewXMLDocument();
				Aras.Net.XmlHelper.LoadXml(requestDom, BuildRequestDom());

				metadata = ProcessSoapAction(SoapAction, requestDom);

				// Only plain ItemType responses are checked for the marker attribute. When it
				// equals 1, the timeout drops to 0 and the attribute is removed so it does not
				// reach the client.
				if (Type == ItemTypeName)
				{
					var itemTypeNode = (XmlElement)metadata.SelectSingleNode(Aras.IOM.Item.XPathResult + "/Item");

					if (itemTypeNode != null &&
						itemTypeNode.GetAttribute("hack_for_different_identities_in_session_and_db") == "1")
					{
						cacheTimeOut = 0;
						itemTypeNode.RemoveAttribute("hack_for_different_identities_in_session_and_db");
					}
				}
				return new MetadataCachableJSONResponse(metadata, cacheTimeOut, new Aras.Server.Core.OData.ODataInnovatorMetadata(this.CCO.CacheItemType, this.CCO.CacheProperties, this.CCO.CacheRelationshipType, this.CCO.XProperties), CCO.ContextII, CCO.Logger);
			}
			metadata = GetItemsMetadata();
			return new MetadataCachableResponse(metadata, cacheTimeOut, CCO.ContextII, CCO.Logger);
		}

		protected override void PerformAuthentification()
		{
			// Authentication uses the AUTHUSERTOKEN header (or the request's bearer token) together
			// with the call context's action processor (which looks up a bearer user's password) and
			// algorithms.
			var authenticateInfo = Aras.Server.Core.Authentication.Factory.CreateInfo(
                this.CCO.ContextII.GetDecodedHeader("AUTHUSERTOKEN"),
                this.TokenValidationInfo,
				this.CCO.ActionProcessor,
                this.CCO.SymmetricAlgorithms);
			AuthenticateUser(authenticateInfo);
		}

		protected virtual string BuildRequestDom()
		{
			// No AML wrapper here, unlike the subclasses. A non-empty name query value wins over
			// id; e.g. name=Part yields <Item type='ItemType'><name>Part</name></Item>.
			string requestDomStr = "<Item type='" + Type + "'>";
			string name = CCO.ContextII.Request.Query["name"];
			if (!string.IsNullOrEmpty(name))
				requestDomStr += "<name>" + System.Security.SecurityElement.Escape(name) + "</name>";
			else
				requestDomStr += "<id>" + System.Security.SecurityElement.Escape(CCO.ContextII.Request.Query["id"]) + "</id>";

			requestDomStr += "</Item>";

			return requestDomStr;
		}

		protected virtual XmlDocument GetItemsMetadata()
		{
			var metadata = BaseXml.CreateNewXMLDocument();

			var soap = Soap.MakeBordersImplementation(metadata);
			XmlElement elmResult = (XmlElement)soap.AppendChild(metadata.CreateElement("Result"));
			// The Result text is whatever CacheHelper.PackItemsMetadataResponse makes of the
			// cache-date metadata for the current Type.
			elmResult.InnerText = CacheHelper.PackItemsMetadataResponse(CCO.CacheDates.GetItemsMetadata(Type));

			return metadata;
		}
	}

    internal class ListRequestController : ItemTypeRequestController
    {
        internal ListRequestController(ICallContextInternal callContext, bool IfGetForm) : base(callContext, IfGetForm, "applyaml")
        {
            Type = "List";
        }

        protected override string BuildRequestDom()
        {
            // The escaped id query value goes into the idlist attribute, and only the list name is
            // selected.
            string requestDomStr = "<AML><Item type='" + Type + "' " +
                "idlist='" + System.Security.SecurityElement.Escape(CCO.ContextII.Request.Query["id"]) + "' " +
                "action='get' select='name'><Relationships>";

            // A valType equal to "value" in any letter case, e.g. VALUE, selects Value rows. Any
            // other or missing valType selects Filter Value rows, which also carry the filter
            // column.
            if (string.Equals(CCO.ContextII.Request.Query["valType"],
                "value", System.StringComparison.OrdinalIgnoreCase))
            {
                requestDomStr +=
                    "<Item type='Value' action='get' select='value,label,sort_order,inactive' />";
            }
            else
            {
                requestDomStr +=
                    "<Item type='Filter Value' action='get' select='value,label,sort_order,filter,inactive' />";
            }
            return requestDomStr + "</Relationships></Item></AML>";
        }
    }

    internal class PresentationConfigurationRequestController : ItemTypeRequestController
    {
        internal PresentationConfigurationRequestController(ICallContextInternal callContext, bool IfGetItem)
            : base(callContext, IfGetItem, "applyaml")
        {
            // Type is the enum member name, which is the key the base GetItemsMetadata passes to
            // the cache dates.
            Type = CacheDatesType.PresentationConfiguration.ToString();
        }

        protected override string BuildRequestDom()
        {
            // Fetches one PresentationConfiguration by escaped id, together with its
            // PresentationCommandBarSection relationships.
            var aml = string.Format(CultureInfo.InvariantCulture, @"
<AML>
	<Item type='PresentationConfiguration' action='get' id='{0}'>
		<Relationships>
			<Item type='PresentationCommandBarSection' action='get'/>
		</Relationships>
	</Item>
</AML>
", System.Security.SecurityElement.Escape(CCO.ContextII.Request.Query["id"]));

            return aml;
        }
    }

    internal class RelationshipTypeRequestController : ItemTypeRequestController
    {
        internal RelationshipTypeRequestController(ICallContextInternal callContext, bool IfGetRelationshipType)
            : base(callContext, IfGetRelationshipType, "applyaml")
        {
            Type = "RelationshipType";
        }
        protected override string BuildRequestDom()
        {
            // A non-empty name query value is used as the key; otherwise id is used. The raw value
            // and the key name go to GetRelationshipTypeAml, whose output is wrapped in AML.
            string keyName = string.IsNullOrEmpty(CCO.ContextII.Request.Query["name"])
                ? "id"
                : "name";
            string keyValue = CCO.ContextII.Request.Query[keyName];
            return "<AML>" + GetItemInternal.GetRelationshipTypeAml(keyValue, keyName) + "</AML>";
        }
    }

    internal class SearchModeRequestController : ItemTypeRequestController
    {
        internal SearchModeRequestController(ICallContextInternal callContext, bool IfGetForm) : base(callContext, IfGetForm, "applyaml")
        {
            Type = "SearchMode";
        }

        protected override string BuildRequestDom()
        {
            // No filter is applied, so every SearchMode item is requested.
            var requestDomStr = "<AML><Item type='" + Type + "' action='get'></Item></AML>";
            return requestDomStr;
        }

        /// <summary>
        /// Answers with only the last-modified SearchMode date, formatted with the invariant
        /// culture as yyyy-MM-ddTHH:mm:ss.ff, instead of the packed cache-date metadata.
        /// </summary>
        protected override XmlDocument GetItemsMetadata()
        {
            var metadata = BaseXml.CreateNewXMLDocument();

            var soap = Soap.MakeBordersImplementation(metadata);
            var lastModifiedDate =
                   CCO.CacheDates.GetLastModifiedSearchModeDate().ToString("yyyy-MM-ddTHH:mm:ss.ff",
                       CultureInfo.InvariantCulture);
            Aras.Net.XmlHelper.SetInnerXml(soap, lastModifiedDate);

            return metadata;
        }
    }

}
