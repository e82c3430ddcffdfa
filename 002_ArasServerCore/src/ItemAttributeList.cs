/*
 * Holds the item attribute records returned by SqlFindItemAttributesQuery as a read-only,
 * serializable collection for the cache. GetInstance runs the query once and copies the results
 * into a list. GetItemTypeDependencies spans two item types and uses the same RegionId that
 * GetGuidsItemDependsOn appends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Aras.Server.Core.AccessControl.Mandatory;
using Aras.Server.Core.AccessControl.Mandatory.Queries;

namespace Aras.Server.Core
{
	[Serializable()]
	internal sealed class ItemAttributeList : System.Collections.ObjectModel.ReadOnlyCollection<ItemAttributeInfo>, Aras.IOME.ICacheable
	{
		private const string RegionId = "3EF3C57D34BC4523AFB291D9F080DA5E";

		internal ItemAttributeList(IList<ItemAttributeInfo> list) : base(list)
		{
		}

		#region ICacheable Members

		public string[] GetGuidsItemDependsOn()
		{
			// Returns one id per attribute, then RegionId, so three attributes give four ids.
			return this.Select(x => x.Id).Concat(new List<string> { RegionId }).ToArray();
		}

		#endregion

		public static CacheItemTypeRegion GetItemTypeDependencies()
		{
			return new CacheItemTypeRegion(
				new[] { "ac_PolicyAccessItemAttribute", "ac_PolicyAccessAttrDefinition" },
				RegionId);
		}

		public static ArrayList GetKey()
		{
			return new ArrayList
				{
					"ac_PolicyAccessItemAttribute",
					"ItemAttributeList"
				};
		}

		public static ItemAttributeList GetInstance(IDatabase database)
		{
			var query = new SqlFindItemAttributesQuery(database);

			return new ItemAttributeList(query.Ask(EmptyContext.Instance).ToList());
		}
	}
}
