/*
 * Wraps the environment attribute records found by FindEnvironmentAttributesQuery in a read-only,
 * serializable collection for the cache. GetInstance runs the query and copies its results into a
 * list. GetKey and GetItemTypeDependencies describe the cache entry. GetGuidsItemDependsOn lists
 * every record id plus the fixed RegionId, which the dependency region also carries.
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
	internal sealed class EnvironmentAttributeList : System.Collections.ObjectModel.ReadOnlyCollection<EnvironmentAttributeInfo>, Aras.IOME.ICacheable
	{
		private const string RegionId = "42C363BFF46B4FA781CF27B9FC9DE420";

		internal EnvironmentAttributeList(IList<EnvironmentAttributeInfo> list) : base(list)
		{
		}

		public string[] GetGuidsItemDependsOn()
		{
			// RegionId goes last, so two attributes yield three ids.
			return this.Select(x => x.Id).Concat(new List<string> { RegionId }).ToArray();
		}

		public static CacheItemTypeRegion GetItemTypeDependencies()
		{
			return new CacheItemTypeRegion(
				new[] { "mp_PolicyAccessEnvAttribute" },
				RegionId);
		}

		public static ArrayList GetKey()
		{
			return new ArrayList
				{
					"mp_PolicyAccessEnvAttribute",
					"PolicyAccessEnvironmentAttributeList"
				};
		}

		public static EnvironmentAttributeList GetInstance(IDatabase database)
		{
			var query = new FindEnvironmentAttributesQuery(database);

			return new EnvironmentAttributeList(query.Ask(EmptyContext.Instance).ToList());
		}
	}
}
