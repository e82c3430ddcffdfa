/*
 * Returns the cached record for an identity-list id. On a cache miss it builds the record through
 * the generate query, with the current UTC time as the first activity time.
 */
using System;
using Aras.Server.Core.Application.IdentityList.InfoCacheable.Generate;

namespace Aras.Server.Core.Application.IdentityList.InfoCacheable.Get
{
	internal class Query : IQuery<Request, Response>
	{
		private readonly ICache _cache;
		private readonly Aras.Server.Core.Application.IdentityList.InfoCacheable.Generate.Query _generateQuery;
		private readonly ISystemClock _systemClock;

		public Query(
			ICache cache,
			Aras.Server.Core.Application.IdentityList.InfoCacheable.Generate.Query generateQuery,
			ISystemClock systemClock)
		{
			_cache = cache;
			_generateQuery = generateQuery;
			_systemClock = systemClock;
		}

		public virtual Response Ask(Request request)
		{
			// The key comes from GetKey with the list id. The factory lambda ignores its key
			// argument and builds the record from the request instead.
			IdentityListInfoCacheable identityListInfoCacheable = _cache.CacheDriverNotNull<IdentityListInfoCacheable>(
				IdentityListInfoCacheable.GetKey(request.IdentityListId),
				key => Generate(request));

			// Ids are hashes of the list text, so two different lists could share an id. The
			// stored text must equal the requested text exactly; otherwise the call throws rather
			// than return another list's record.
			if (identityListInfoCacheable.IdentityList != request.IdentityList)
			{
				throw new InvalidOperationException("Collision between different identity lists was occurred. Please contact your administrator.");
			}

			return new Response(identityListInfoCacheable);
		}

		private IdentityListInfoCacheable Generate(Request request)
		{
			IdentityListInfo identityListInfo = new IdentityListInfo
			{
				IdentityListId = request.IdentityListId,
				LastActivityTime = _systemClock.UtcNow.UtcDateTime,
				IdentityList = request.IdentityList,
			};
			var generateRequest = new Aras.Server.Core.Application.IdentityList.InfoCacheable.Generate.Request(identityListInfo);
			Aras.Server.Core.Application.IdentityList.InfoCacheable.Generate.Response generateResponse = _generateQuery.Ask(generateRequest);

			return generateResponse.IdentityListInfoCacheable;
		}
	}
}
