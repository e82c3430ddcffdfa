/*
 * Maps identity-list text to its id and makes sure a matching record exists and is recently
 * active. Ask hashes the text into the id, then gets the cached record, creating the database row
 * on a miss and throwing on a text mismatch. It refreshes the last activity time when due and
 * returns the id. The order matters: the id is the cache key, and the refresh needs the record the
 * lookup returns.
 */
using Aras.Server.Core.Application.IdentityList.Id.Generate;
using Aras.Server.Core.Application.IdentityList.InfoCacheable.Get;
using Aras.Server.Core.Application.IdentityList.LastActivityTime.Refresh;

namespace Aras.Server.Core.Application.IdentityList.Process
{
	internal class Query : IQuery<Request, Response>
	{
		private readonly Aras.Server.Core.Application.IdentityList.Id.Generate.Query _idGenerateQuery;
		private readonly Aras.Server.Core.Application.IdentityList.InfoCacheable.Get.Query _infoCacheableGetQuery;
		private readonly Command _refreshCommand;

		public Query(
			Aras.Server.Core.Application.IdentityList.Id.Generate.Query idGenerateQuery,
			Aras.Server.Core.Application.IdentityList.InfoCacheable.Get.Query infoCacheableGetQuery,
			Aras.Server.Core.Application.IdentityList.LastActivityTime.Refresh.Command refreshCommand)
		{
			_idGenerateQuery = idGenerateQuery;
			_infoCacheableGetQuery = infoCacheableGetQuery;
			_refreshCommand = refreshCommand;
		}

		public virtual Response Ask(Request request)
		{
			// The id generator rejects only null or white-space text; this query itself checks no
			// list format.
			string identityListId = GenerateIdentityListId(request.IdentityList);

			IdentityListInfoCacheable identityListInfoCacheable = GetIdentityListInfoCacheable(identityListId, request.IdentityList);

			RefreshLastActivityTime(identityListInfoCacheable);

			// Returns the hash-derived id, which is the same for every call with the same text.
			return new Response(identityListId);
		}

		private string GenerateIdentityListId(string identityList)
		{
			Aras.Server.Core.Application.IdentityList.Id.Generate.Request idGenerateRequest = new Aras.Server.Core.Application.IdentityList.Id.Generate.Request(identityList);
			Aras.Server.Core.Application.IdentityList.Id.Generate.Response idGenerateResponse = _idGenerateQuery.Ask(idGenerateRequest);

			return idGenerateResponse.GeneratedId;
		}

		private IdentityListInfoCacheable GetIdentityListInfoCacheable(string identityListId, string identityList)
		{
			Aras.Server.Core.Application.IdentityList.InfoCacheable.Get.Request getRequest = new Aras.Server.Core.Application.IdentityList.InfoCacheable.Get.Request(identityListId, identityList);
			Aras.Server.Core.Application.IdentityList.InfoCacheable.Get.Response getResponse = _infoCacheableGetQuery.Ask(getRequest);

			IdentityListInfoCacheable identityListInfoCacheable = getResponse.IdentityListInfoCacheable;

			return identityListInfoCacheable;
		}

		private void RefreshLastActivityTime(IdentityListInfoCacheable identityListInfoCacheable)
		{
			Aras.Server.Core.Application.IdentityList.LastActivityTime.Refresh.Request refreshRequest = new Aras.Server.Core.Application.IdentityList.LastActivityTime.Refresh.Request(identityListInfoCacheable);
			_refreshCommand.Execute(refreshRequest);
		}
	}

	/// <summary>
	/// Input for processing: the raw identity-list text.
	/// </summary>
	internal class Request
	{
		public Request(string identityList)
		{
			IdentityList = identityList;
		}

		public string IdentityList { get; }
	}

	/// <summary>
	/// Output: the id generated from the list text.
	/// </summary>
	internal class Response
	{
		public Response(string identityListId)
		{
			IdentityListId = identityListId;
		}

		public string IdentityListId { get; }
	}
}
