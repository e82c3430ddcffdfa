/*
 * Returns aggregation data for the items found by a saved search linked to a forum search.
 * methodCode reads the ForumSearch by the request id, follows its related_id to a SavedSearch, and
 * runs the search's criteria AML after both validators pass. The ids of the found items then go to
 * the VC_GetItemsForAggregation method. A lookup error or a failed search throws an exception
 * whose message starts with a localized text.
 */
using Aras.IOM;
using Aras.Server.Core.Abstractions.Internal;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace Aras.Server.Core
{
	internal class GetForumSearchItems : IInternalMethod
	{
		readonly ItemMethod _itemMethod;
		readonly IErrorLookup _errorLookup;

		public GetForumSearchItems(
			IErrorLookup errorLookup,
			IServerConnection serverConnection,
			IXmlValidatorFactory xmlValidatorFactory)
		{
			// ApplyCriteria runs both validators on the same saved criteria before applying it.
			_itemMethod = new ItemMethod(serverConnection, errorLookup)
			{
				ItemAnalysisRequestXmlValidator = xmlValidatorFactory.CreateRequestXmlValidator(),
				ItemActionAnalysisRequestXmlValidator =
					xmlValidatorFactory.CreateActionRequestXmlValidator(string.Empty, "get")
			};

			_errorLookup = errorLookup;
		}
		public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
		{
			var requestItem = Soap.GetNotNullRequestItem(inDom, _errorLookup);
			_itemMethod.loadAML(requestItem.OuterXml);
			var result = _itemMethod.methodCode();
			Aras.Net.XmlHelper.LoadXml(outDom, result.dom.OuterXml);
		}
		private class ItemMethod : Item
		{
			readonly IErrorLookup _errorLookup;

			public IRequestXmlValidator ItemActionAnalysisRequestXmlValidator { get; set; }
			public IRequestXmlValidator ItemAnalysisRequestXmlValidator { get; set; }
			public ItemMethod(IServerConnection arg, IErrorLookup errorLookup) : base(arg)
			{
				_errorLookup = errorLookup;
			}
			/// <summary>
			/// Each step feeds the next: the forum search supplies the saved search id, and the
			/// saved search supplies both the criteria and the item type name (itname) used for
			/// aggregation.
			/// </summary>
			public Item methodCode()
			{
				var forumSearchId = getID();
				if (string.IsNullOrEmpty(forumSearchId))
				{
					throw new Exception(_errorLookup.Lookup("SSVC_GetForumSearchIdNotSet"));
				}

				var forumSearch = GetForumSearch(forumSearchId);
				var savedSearch = GetSavedSearch(forumSearch.getProperty("related_id"));
				var requestItem = ApplyCriteria(savedSearch.getProperty("criteria"));
				return GetAggregationForItems(savedSearch.getProperty("itname"), requestItem);
			}

			/// <summary>
			/// Sends one request item of the saved search's type whose id property holds every
			/// found id with condition "in". For example, found ids A and B give id "A,B".
			/// </summary>
			private Item GetAggregationForItems(string type, Item items)
			{
				var aggregationItem = newItem("Method", "VC_GetItemsForAggregation");
				var requestItem = newItem(type);
				requestItem.setProperty("id", string.Join(",", getListOfIds(items)));
				requestItem.setPropertyAttribute("id", "condition", "in");
				aggregationItem.addRelationship(requestItem);
				return aggregationItem.apply();
			}

			private static List<string> getListOfIds(Item items)
			{
				var result = new List<string>();
				for (int i = 0, count = items.getItemCount(); i < count; i++)
				{
					result.Add(items.getItemByIndex(i).getID());
				}
				return result;
			}

			private Item ApplyCriteria(string criteria)
			{
				var inputItem = newItem(string.Empty, string.Empty);
				// The criteria are wrapped in an AML root so that one or more stored items load as
				// a single request.
				inputItem.loadAML(string.Format(CultureInfo.InvariantCulture, "<AML>{0}</AML>", criteria));
				ItemActionAnalysisRequestXmlValidator.Validate(inputItem.dom);
				ItemAnalysisRequestXmlValidator.Validate(inputItem.dom);
				inputItem = inputItem.apply();
				ProcessResult(inputItem);
				return inputItem;
			}

			private void ProcessResult(Item item)
			{
				if (item.isError())
				{
					// The lookup text is joined directly to the item's error string, without a
					// format placeholder.
					throw new Exception(_errorLookup.Lookup("SSVC_GetForumSearchItems") + item.getErrorString());
				}
			}

			private Item GetSavedSearch(string id)
			{
				var savedSearch = newItem("SavedSearch", "get");
				savedSearch.setID(id);
				savedSearch = savedSearch.apply();
				ProcessResult(savedSearch);
				return savedSearch;
			}

			private Item GetForumSearch(string id)
			{
				var forumSearch = newItem("ForumSearch", "get");
				forumSearch.setID(id);
				forumSearch = forumSearch.apply();
				ProcessResult(forumSearch);
				return forumSearch;
			}
		}
	}
}
