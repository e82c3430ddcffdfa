/*
 * Lookup input: the hashed id used as the cache key, and the list text that the cached record must
 * match.
 */
namespace Aras.Server.Core.Application.IdentityList.InfoCacheable.Get
{
	internal class Request
	{
		public Request(string identityListId, string identityList)
		{
			IdentityListId = identityListId;
			IdentityList = identityList;
		}

		public string IdentityListId { get; }
		
		public string IdentityList { get; }
	}
}
