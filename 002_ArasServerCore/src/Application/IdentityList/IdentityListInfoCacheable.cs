/*
 * Cache form of an identity-list record, with a key builder and the item-type dependency that the
 * cache attribute refers to.
 */
using System;
using System.Collections;
using Aras.IOME;
using Aras.Server.Core.Application.IdentityList.Configuration;

namespace Aras.Server.Core.Application.IdentityList
{
	[Serializable]
	internal class IdentityListInfoCacheable : ICacheable
	{
		internal const string TypeCacheId = "F685F4A562294B98A5E377E4F7F5F7B2";
		internal const string ItemTypeName = "IdentityListInfo";

		internal static CacheItemTypeRegion GetItemTypeDependencies()
		{
			return new CacheItemTypeRegion(new[] { ItemTypeName });
		}

		/// <summary>
		/// The key joins a fixed operation name, the list id and the type constant, so two entries
		/// differ only by their list id.
		/// </summary>
		internal static ArrayList GetKey(string identityListId)
		{
			return new ArrayList(3) { "GetIdentityListInfo", identityListId, TypeCacheId };
		}

		internal string IdentityListId { get; set; }

		/// <summary>
		/// Reports the list id as the only GUID this entry depends on.
		/// </summary>
		public string[] GetGuidsItemDependsOn()
		{
			return new string[] { IdentityListId };
		}

        internal DateTime LastActivityTime { get; set; }
        
        internal string  IdentityList { get; set; }
	}
}
