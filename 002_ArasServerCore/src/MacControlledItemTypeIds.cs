/*
 * Caches a set of item type ids produced by SqlFindMacControlledItemTypeIdsQuery. GetInstance
 * passes the query result straight to the set constructor, which enumerates it once. The
 * dependency region spans three item types and uses the RegionId that GetGuidsItemDependsOn
 * appends after the ids.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using Aras.Server.Core.AccessControl.Mandatory;
using Aras.Server.Core.AccessControl.Mandatory.Queries;

namespace Aras.Server.Core
{
	[Serializable()]
	internal sealed class MacControlledItemTypeIds : HashSet<string>, Aras.IOME.ICacheable
	{
		private const string RegionId = "5736A2D3E73B44CBB88BCD67F3D9851E";

		public MacControlledItemTypeIds(IEnumerable<string> list)
			: base(list, GuidModuleInternal.EqualityComparer)
		{
		}

		public string[] GetGuidsItemDependsOn()
		{
			return this.Concat(new List<string> { RegionId }).ToArray();
		}

		public static Aras.Server.Core.CacheItemTypeRegion GetItemTypeDependencies()
		{
			return new Aras.Server.Core.CacheItemTypeRegion(
				new[] { "mp_MacPolicy", "mp_MacPolicyControlledType", "ItemType" },
				RegionId);
		}

		public static ArrayList GetKey()
		{
			return new ArrayList
				{
					"ItemType",
					"MacControlledItemTypeIds",
				};
		}

		public static MacControlledItemTypeIds GetInstance(IDatabase database)
		{
			var query = new SqlFindMacControlledItemTypeIdsQuery(database);

			return new MacControlledItemTypeIds(query.Ask(EmptyContext.Instance));
		}
	}
}
