/*
 * Reacts to an after-promote event for domain definitions. Each definition moving to Active gets
 * its subdomain permissions compiled into dac_SubdomainPermCompiled rows, and each moving to
 * Preliminary has those rows deleted. Compiling reads all policies and their permissions in one
 * nested get and wraps each permission's condition_xml into a fixed query definition. That
 * definition is parsed, and a SubdomainPermissionConditionVisitor pulls out the destination
 * lifecycle state id and the departure permission id. Both paths key the compiled rows by the
 * policy's dr_relationship_id, and any add or delete error is rethrown as
 * InnovatorServerException.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Xml;
using Aras.IOM;
using Aras.Server.Core.AccessControl.Domain;
using Aras.QueryBuilder;
using Aras.QueryBuilder.DataModel;

namespace Aras.Server.Core
{
	internal class CompileSubdomainPermissions : IInternalMethod
	{
		/// <summary>
		/// AML for a query definition with a Departure query item and a Destination item whose
		/// reference has Departure as parent. {0} is filled with the escaped condition inside
		/// Departure's filter_xml, so the parser reads the condition as Departure's filter.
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

		/// <summary>
		/// Created once in the constructor and reused for every condition parsed by this instance.
		/// </summary>
		private readonly QueryDefinitionParser _parser;
		private readonly Innovator _innovator;

		public CompileSubdomainPermissions(Aras.IOM.IServerConnection serverConnection)
		{
			var propertiesProvider = new SubdomainPermissionConditionPropertiesProvider();
			_parser = new QueryDefinitionParser(propertiesProvider);
			_innovator = new Innovator(serverConnection);
		}

		public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
		{
			if (eventData is OnAfterPromoteEventArgs eventPromote)
			{
				// Only transitions whose target state name is exactly Active (ordinal,
				// case-sensitive) are compiled. The key of each transition is passed on as the
				// domain definition id.
				eventPromote.ItemTransitions.Where(i => IsPromoteToActive(i.Value))
					.Select(p => p.Key)
					.ToList()
					.ForEach(CompilePermissionItemsForDomainDefinition);
			}

			// The same promote event is scanned again for transitions into Preliminary; eventData
			// of any other type returns here without doing anything.
			if (!(eventData is OnAfterPromoteEventArgs eventUnpromote))
			{
				return;
			}

			eventUnpromote.ItemTransitions.Where(i => IsPromoteToPreliminary(i.Value))
				.Select(p => p.Key)
				.ToList()
				.ForEach(DeleteCompiledPermissionItemsForDomainDefinition);
		}

		/// <summary>
		/// Issues one nested get and then adds one compiled row per permission of every policy.
		/// Nothing is deleted first, so earlier rows for the definition are left as they are.
		/// </summary>
		private void CompilePermissionItemsForDomainDefinition(string id)
		{
			var domainDefinition = _innovator.newItem("dac_DomainDefinition", "get");
			domainDefinition.setID(id);
			domainDefinition.setAttribute("select", "id");

			var subdomainPolicy = _innovator.newItem("dac_SubdomainPolicy", "get");
			subdomainPolicy.setAttribute("select", "dr_relationship_id");

			var subdomainPermission = _innovator.newItem("dac_SubdomainPermission", "get");
			subdomainPermission.setAttribute("select", "condition_xml, subdomain_permission_id");

			// Nesting the requests makes apply return the policies with their permissions already
			// attached, so no query is issued per policy.
			subdomainPolicy.addRelationship(subdomainPermission);
			domainDefinition.addRelationship(subdomainPolicy);

			var relatedSubdomainPolicies = domainDefinition.apply().getRelationships("dac_SubdomainPolicy");
			for (var i = 0; i < relatedSubdomainPolicies.getItemCount(); i++)
			{
				var relatedSubdomainPolicy = relatedSubdomainPolicies.getItemByIndex(i);
				var derivedRelationshipId = relatedSubdomainPolicy.getProperty("dr_relationship_id");

				var relatedSubdomainPermissions = relatedSubdomainPolicy.getRelationships("dac_SubdomainPermission");
				for (var p = 0; p < relatedSubdomainPermissions.getItemCount(); p++)
				{
					var relatedSubdomainPermission = relatedSubdomainPermissions.getItemByIndex(p);
					var conditionXml = relatedSubdomainPermission.getProperty("condition_xml");
					var subdomainPermissionId = relatedSubdomainPermission.getProperty("subdomain_permission_id");

					// The condition is embedded in the template and parsed, and the visitor walks
					// the Departure item's condition tree to expose the two ids.
					var queryDefinition = _parser.Parse(CreateQueryDefinitionWithCondition(conditionXml));
					var visitor = new SubdomainPermissionConditionVisitor();
					queryDefinition.QueryItem.Condition.Accept(visitor);

					// A failed add throws, so the remaining permissions are not compiled.
					CreateCompiledPermissionItem(derivedRelationshipId, subdomainPermissionId, visitor.DestinationLCStateId, visitor.DeparturePermissionId);
				}
			}
		}

		/// <summary>
		/// For each policy of the definition, deletes every compiled row whose dr_relationship_id
		/// matches through a where clause. Single quotes are doubled so the id stays one string
		/// literal, for example a'b becomes 'a''b'. A failing delete throws and skips the remaining
		/// policies.
		/// </summary>
		private void DeleteCompiledPermissionItemsForDomainDefinition(string id)
		{
			var domainDefinition = _innovator.newItem("dac_DomainDefinition", "get");
			domainDefinition.setID(id);
			domainDefinition.setAttribute("select", "id");

			var subdomainPolicy = _innovator.newItem("dac_SubdomainPolicy", "get");
			subdomainPolicy.setAttribute("select", "dr_relationship_id");

			domainDefinition.addRelationship(subdomainPolicy);

			var subdomainPolicies = domainDefinition.apply().getRelationships("dac_SubdomainPolicy");
			for (var i = 0; i < subdomainPolicies.getItemCount(); i++)
			{
				var subdomainPolicy1 = subdomainPolicies.getItemByIndex(i);
				var derivedRelationshipId = subdomainPolicy1.getProperty("dr_relationship_id");

				var relatedCompiledPermissions = this._innovator.newItem("dac_SubdomainPermCompiled", "delete");
				relatedCompiledPermissions.setAttribute("where", $"dr_relationship_id='{derivedRelationshipId?.Replace("'", "''")}'");
				relatedCompiledPermissions = relatedCompiledPermissions.apply();
				if (relatedCompiledPermissions.isError())
				{
					throw new InnovatorServerException(relatedCompiledPermissions.getErrorString());
				}
			}
		}

		/// <summary>
		/// Writes one row linking the policy relationship, the source permission, and the
		/// destination state and departure permission found in its condition.
		/// </summary>
		private void CreateCompiledPermissionItem(string derivedRelationshipId, string subdomainPermissionId, string destinationLCStateId, string departurePermissionId)
		{
			var subdomainPermCompiled = this._innovator.newItem("dac_SubdomainPermCompiled");
			subdomainPermCompiled.setProperty("dr_relationship_id", derivedRelationshipId);
			subdomainPermCompiled.setProperty("destination_lcs_id", destinationLCStateId);
			subdomainPermCompiled.setProperty("departure_permission_id", departurePermissionId);
			subdomainPermCompiled.setProperty("subdomain_permission_id", subdomainPermissionId);
			var addResult = subdomainPermCompiled.apply("add");
			if (addResult.isError())
			{
				throw new InnovatorServerException(addResult.getErrorString());
			}
		}

		private static bool IsPromoteToActive(LifeCycleTransitionInfo info)
		{
			// Ordinal comparison, so a state named "active" does not match.
			return string.Equals(info.ToState.Name, "Active", StringComparison.Ordinal);
		}

		private static bool IsPromoteToPreliminary(LifeCycleTransitionInfo info)
		{
			return string.Equals(info.ToState.Name, "Preliminary", StringComparison.Ordinal);
		}

		private Item CreateQueryDefinitionWithCondition(string xmlCondition)
		{
			var qryDefItem = this._innovator.newItem();
			// Escape turns <, >, &, quotes and apostrophes into entities, so the condition XML
			// becomes text of filter_xml rather than child elements of the AML.
			var escapedCondition = SecurityElement.Escape(xmlCondition);
			qryDefItem.loadAML(
				string.Format(
					CultureInfo.InvariantCulture,
					queryAMLTemplate,
					escapedCondition));

			return qryDefItem;
		}
	}
}
