/*
 * Checks a domain definition's subdomain permissions and reports every problem at once. For each
 * policy it parses each permission's condition through the same fixed query template used for
 * compiling, which yields the destination lifecycle state and the departure permission, and
 * records them with the sort order. Two rules are then checked per policy: ordering between
 * departure-only and targeted permissions, and uniqueness of each destination and departure pair.
 * Messages from all policies are collected and thrown together as one InnovatorServerException
 * joined by line breaks.
 */
using Aras.IOM;
using Aras.Server.Core.AccessControl.Domain;
using Aras.QueryBuilder;
using Aras.QueryBuilder.DataModel;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Xml;

namespace Aras.Server.Core
{
	internal class ValidateSubdomainPermissions : IInternalMethod
	{
		/// <summary>
		/// {0} receives the escaped condition inside the Departure item's filter_xml, matching the
		/// compile step so both read conditions the same way.
		/// </summary>
		private const string queryAMLTemplate =
			"<Item type=\"qry_QueryDefinition\">\r\n" +
			"\t<Relationships>\r\n" +
			"\t\t<Item type=\"qry_QueryItem\">\r\n" +
			"\t\t\t<item_type>0FA846C0B45C4AE89B6659C4A99B78C2</item_type>\r\n" +
			"\t\t\t<alias>Departure</alias>\r\n" +
			"\t\t\t<ref_id>89B61DF8C9D04FA689BF3C01E934E0D7</ref_id>\r\n" +
			"\t\t\t<filter_xml>{0}</filter_xml>\r\n" +
			"\t\t</Item>\r\n" +
			"\t\t<Item type=\"qry_QueryItem\">\r\n" +
			"\t\t\t<alias>Destination</alias>\r\n" +
			"\t\t\t<item_type>8B32420C8DAF465AB593550730AA1C0F</item_type>\r\n" +
			"\t\t\t<ref_id>11BB8EB866DB47AC858B39845CACC733</ref_id>\r\n" +
			"\t\t</Item>\r\n" +
			"\t\t<Item type=\"qry_QueryReference\">\r\n" +
			"\t\t\t<child_ref_id>89B61DF8C9D04FA689BF3C01E934E0D7</child_ref_id>\r\n" +
			"\t\t</Item>\r\n" +
			"\t\t<Item type=\"qry_QueryReference\">\r\n" +
			"\t\t\t<child_ref_id>11BB8EB866DB47AC858B39845CACC733</child_ref_id>\r\n" +
			"\t\t\t<parent_ref_id>89B61DF8C9D04FA689BF3C01E934E0D7</parent_ref_id>\r\n" +
			"\t\t\t<ref_id>87D239DCABEC4BF5B6C6B1FDDEFD6A0C</ref_id>\r\n" +
			"\t\t</Item>\r\n" +
			"\t</Relationships>\r\n" +
			"</Item>";

		private readonly QueryDefinitionParser _parser;
		private readonly Innovator _innovator;
		private readonly Abstractions.Internal.IErrorLookup _errorLookup;

		public ValidateSubdomainPermissions(Abstractions.Internal.IErrorLookup errorLookup, IServerConnection serverConnection)
		{
			var propertiesProvider = new SubdomainPermissionConditionPropertiesProvider();
			_parser = new QueryDefinitionParser(propertiesProvider);
			_innovator = new Innovator(serverConnection);
			_errorLookup = errorLookup;
		}

		public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
		{
			var requestItem = Soap.GetNotNullRequestItem(inDom, _errorLookup);
			// The domain definition to check is identified by the request item's id property.
			var domainDefinitionId = XmlItem.GetItemProperty(requestItem, "id");

			ValidateDomainDefinition(domainDefinitionId);
		}

		private void ValidateDomainDefinition(string id)
		{
			var domainDefinition = _innovator.newItem("dac_DomainDefinition", "get");
			domainDefinition.setID(id);
			domainDefinition.setAttribute("select", "id");

			var subdomainPolicy = _innovator.newItem("dac_SubdomainPolicy", "get");
			subdomainPolicy.setAttribute("select", "dr_relationship_id");

			var subdomainPermission = _innovator.newItem("dac_SubdomainPermission", "get");
			// sort_order is fetched here because the ordering rule below compares it.
			subdomainPermission.setAttribute("select", "condition_xml, subdomain_permission_id, sort_order");

			subdomainPolicy.addRelationship(subdomainPermission);
			domainDefinition.addRelationship(subdomainPolicy);

			var relationships = domainDefinition.apply().getRelationships("dac_SubdomainPolicy");

			var errorMessages = new List<string>();
			for (var i = 0; i < relationships.getItemCount(); i++)
			{
				// Recreated for each policy, so both rules only compare permissions within a
				// single policy.
				var subdomainPermissions = new List<SubdomainPermission>();

				var relatedSubdomainPolicy = relationships.getItemByIndex(i);
				var derivedRelationshipId = relatedSubdomainPolicy.getProperty("dr_relationship_id");

				var relatedSubdomainPermissions = relatedSubdomainPolicy.getRelationships("dac_SubdomainPermission");
				for (var p = 0; p < relatedSubdomainPermissions.getItemCount(); p++)
				{
					var relatedSubdomainPermission = relatedSubdomainPermissions.getItemByIndex(p);
					var subdomainPermissionId = relatedSubdomainPermission.getID();
					var conditionXml = relatedSubdomainPermission.getProperty("condition_xml");
					var drId = relatedSubdomainPermission.getProperty("subdomain_permission_id");
					var sortOrder = relatedSubdomainPermission.getProperty("sort_order");

					var queryDefinition = _parser.Parse(CreateQueryDefinitionWithCondition(conditionXml));
					var visitor = new SubdomainPermissionConditionVisitor();
					queryDefinition.QueryItem.Condition.Accept(visitor);

					subdomainPermissions
						.Add(new SubdomainPermission(
							subdomainPermissionId,
							derivedRelationshipId,
							drId,
							visitor.DestinationLCStateId,
							visitor.DeparturePermissionId,
							sortOrder));
				}

				// A permission with no destination state covers its departure permission in
				// general. Every permission for the same departure permission that has a
				// destination state must not sort after it. Example: general at 20 and targeted at
				// 30 gives an error naming 30 and its state, while targeted at 10 passes.
				foreach (var departurePermission in subdomainPermissions.Where(p => string.IsNullOrEmpty(p.DestinationLcStateId)))
				{
					// int.Parse throws if sort_order is missing or not an integer, which ends
					// validation before any message is reported.
					var currentSortOrder = int.Parse(departurePermission.SortOrder, CultureInfo.InvariantCulture);
					var departurePermissionId = departurePermission.DeparturePermissionId;

					var targetPermissionsWithWrongOrder = subdomainPermissions
						.Where(p => p.DeparturePermissionId == departurePermissionId && !string.IsNullOrEmpty(p.DestinationLcStateId));

					foreach (var p1 in targetPermissionsWithWrongOrder)
					{
						var permissionSortOrder = int.Parse(p1.SortOrder, CultureInfo.InvariantCulture);
						if (permissionSortOrder > currentSortOrder)
						{
							errorMessages.Add(_errorLookup.Lookup("dac_WrongSortOrderForSubdomainPermission", p1.SortOrder, p1.DestinationLcStateId));
						}
					}
				}

				// Two permissions with equal destination state and departure permission form a
				// duplicate. Only one message is added per policy, however many duplicate groups
				// it has.
				if (subdomainPermissions
				.GroupBy(p => new {
					LcStateId = p.DestinationLcStateId,
					DeparturePermissionId = p.DeparturePermissionId
				})
				.Where(g => g.Count() > 1)
				.Select(g => g.Key).Any())
				{
					errorMessages.Add(_errorLookup.Lookup("dac_NotUniqueRootPermissionDestinationLcsPair"));
				}
			}

			// When every policy passes, the method returns normally.
			if (errorMessages.Count > 0)
			{
				throw new InnovatorServerException(string.Join("\r\n", errorMessages));
			}
		}

		private Item CreateQueryDefinitionWithCondition(string xmlCondition)
		{
			var qryDef = this._innovator.newItem();
			// Same escaping as in the compile step: the condition becomes the text of filter_xml
			// before the AML is loaded.
			var escapedCondition = SecurityElement.Escape(xmlCondition);
			qryDef.loadAML(
				string.Format(
					CultureInfo.InvariantCulture,
					queryAMLTemplate,
					escapedCondition));

			return qryDef;
		}
	}
}
