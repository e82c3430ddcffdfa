/*
 * Builds AML get requests for discussion feeds and runs them through IGetItem. One method finds
 * the single best-matching DiscussionTemplate for an item type and classification, with its feed
 * and file selector templates. The other fetches the DiscussionDefinitions for given config ids,
 * with their feeds and file selectors. Both can add the item and file selection depth fields to
 * the select list.
 */
using System.Linq;
using System.Xml;
using Aras.Server.Core;
using Aras.Server.Core.Abstractions.Internal;
using System.Globalization;
using System.Collections.Generic;
using System.Security;

namespace Aras.Server.SSVC
{
	internal class FeedTypeHelper
	{
		internal static XmlDocument GetFeedTemplatesFromItems(IGetItem getItem, string itemTypeId, string classification, bool isItemDepthRequired, bool isFileDepthRequired)
		{
			var depths = GetDepthsString(isItemDepthRequired, isFileDepthRequired);
			var classifications = new List<string>();
			if (!string.IsNullOrEmpty(classification))
			{
				// Splits the path into cumulative prefixes, each added as an escaped class_path
				// alternative; 'A/B/C' yields 'A', 'A/B' and 'A/B/C'. Empty segments are kept, so
				// 'A//B' yields 'A', 'A/' and 'A//B'.
				var tmpClassifications = classification.Split('/');
				var i = 0;
				foreach (var tmpClass in tmpClassifications)
				{
					if (classifications.Any())
					{
						classifications.Add(classifications[(i - 1)] + "/" + tmpClass);
					}
					else
					{
						classifications.Add(tmpClass);
					}
					i++;
				}
			}
			var classForReq = classifications.Aggregate(string.Empty, (current, clsForReq) => current + "<class_path>" + SecurityElement.Escape(clsForReq) + "</class_path>");
			// Descending class_path order with maxRecords='1' keeps a single template, ranking the
			// longest matching prefix ahead of shorter ones; the or also admits a template whose
			// class_path is null.
			var itemReq = string.Format(CultureInfo.InvariantCulture, @"<Item type='DiscussionTemplate' select='id{2}' action='get' orderBy='class_path desc' maxRecords='1'><source_id>{0}</source_id><or><class_path condition='is'>null</class_path>{1}</or><Relationships><Item type='FeedTemplate' select='reference, feed_type, source_id, polysource_type_name' action='get'><Relationships><Item type='FileSelectorTemplate' select='reference' action='get' /></Relationships></Item></Relationships></Item>", itemTypeId, classForReq, depths);
			var result = GetFeedsHelper(getItem, itemReq);
			return result;
		}

		internal static XmlDocument GetFeedsFromItems(IGetItem getItem, string ids, bool isItemDepthRequired, bool isFileDepthRequired)
		{
			var depths = GetDepthsString(isItemDepthRequired, isFileDepthRequired);
			// ids is inserted verbatim as the in-list, so the caller must supply it already
			// formatted for condition='in'.
			var itemReq = string.Format(CultureInfo.InvariantCulture, @"<Item type='DiscussionDefinition' select='item_config_id{1}' action='get'><item_config_id condition='in'>{0}</item_config_id><Relationships><Item type='Feed' select='reference, feed_type, source_id, polysource_type_name' action='get'><Relationships><Item type='FileSelector' select='reference' action='get' /></Relationships></Item></Relationships></Item>", ids, depths);
			var result = GetFeedsHelper(getItem, itemReq);
			return result;
		}

		private static XmlDocument GetFeedsHelper(IGetItem getItem, string itemReq)
		{
			var result = BaseXml.CreateNewXMLDocument();
			var req = BaseXml.CreateNewXMLDocument(itemReq);
			getItem.GetItem(req, result);
			return result;
		}

		private static string GetDepthsString(bool isItemDepthRequired, bool isFileDepthRequired)
		{
			// Each flag appends a field after 'id' or 'item_config_id'; with both true the text is
			// ',item_selection_depth,file_selection_depth'.
			var depths = string.Empty;
			if (isItemDepthRequired)
			{
				depths += ",item_selection_depth";
			}
			if (isFileDepthRequired)
			{
				depths += ",file_selection_depth";
			}
			return depths;
		}
	}
}
