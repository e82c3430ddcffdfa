/*
 * Holds a group of items in itemsList, which is created empty and never replaced, together with
 * their item type id, classification, feed nodes and optional item and file selection depths.
 */
using System.Collections.Generic;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Net;

namespace Aras.Server.SSVC
{
	internal class AggregationItemsGroup
	{
		internal AggregationItemsGroup()
		{
			itemsList = new Dictionary<string, XmlNode>();
		}

		#region properties

		internal string ItemTypeId { get; set; }
		internal string Classification { get; set; }
		internal Dictionary<string, XmlNode> itemsList { get; }
		internal XmlNodeList groupFeeds { get; set; }
		internal bool IsIndividual { get; set; }
		internal int? ItemSelDepth { get; set; }
		internal int? FileSelDepth { get; set; }

		#endregion
	}
}
