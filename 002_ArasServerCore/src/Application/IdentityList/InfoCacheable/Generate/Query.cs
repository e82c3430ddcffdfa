/*
 * Produces the cacheable record for an identity list, reading or creating its database row. Ask
 * first tries to move the stored last activity time forward and read back the stored list; only
 * when no row exists does it insert one and read it again. The result is copied into a new
 * IdentityListInfoCacheable.
 */
using Aras.Server.Core.Application.IdentityList.CreateIfNotExists;
using Aras.Server.Core.Application.IdentityList.Get;
using Aras.Server.Core.Application.IdentityList.LastActivityTime.TryUpdate;

namespace Aras.Server.Core.Application.IdentityList.InfoCacheable.Generate
{
	internal class Query : IQuery<Request, Response>
	{
		private readonly Aras.Server.Core.Application.IdentityList.LastActivityTime.TryUpdate.Command _tryUpdateCommand;
		private readonly Aras.Server.Core.Application.IdentityList.CreateIfNotExists.Command _createIfNotExistsCommand;
		private readonly Aras.Server.Core.Application.IdentityList.Get.Query _getQuery;

		public Query(
			Aras.Server.Core.Application.IdentityList.LastActivityTime.TryUpdate.Command tryUpdateCommand,
			Aras.Server.Core.Application.IdentityList.CreateIfNotExists.Command createIfNotExistsCommand,
			Aras.Server.Core.Application.IdentityList.Get.Query getQuery)
		{
			_tryUpdateCommand = tryUpdateCommand;
			_createIfNotExistsCommand = createIfNotExistsCommand;
			_getQuery = getQuery;
		}

		public virtual Response Ask(Request request)
		{
			// Passing true makes the update also select IDENTITY_LIST, so an existing row yields
			// the stored list text rather than the requested text.
			IdentityListInfo identityListInfo = TryUpdate(request.IdentityListInfo);

			// Null means no row had this id. The create step inserts the row unless another caller
			// did so first, and Get then reads whichever row is stored.
			if (identityListInfo == null)
			{
				CreateIfNotExists(request.IdentityListInfo);
				identityListInfo = Get(request.IdentityListInfo.IdentityListId);
			}

			return new Response(ToInfoCacheable(identityListInfo));
		}

		private IdentityListInfo TryUpdate(IdentityListInfo identityListInfo)
		{
			var updateRequest = new Aras.Server.Core.Application.IdentityList.LastActivityTime.TryUpdate.Request(identityListInfo, true);
			Aras.Server.Core.Application.IdentityList.LastActivityTime.TryUpdate.Response updateResponse = _tryUpdateCommand.Execute(updateRequest);

			return updateResponse.IdentityListInfo;
		}

		private void CreateIfNotExists(IdentityListInfo identityListInfo)
		{
			var createIfNotExistsRequest = new Aras.Server.Core.Application.IdentityList.CreateIfNotExists.Request(identityListInfo);
			_createIfNotExistsCommand.Execute(createIfNotExistsRequest);
		}

		private IdentityListInfo Get(string identityListId)
		{
			var getRequest = new Aras.Server.Core.Application.IdentityList.Get.Request(identityListId);
			Aras.Server.Core.Application.IdentityList.Get.Response response = _getQuery.Ask(getRequest);

			return response.IdentityListInfo;
		}

		/// <summary>
		/// Copies the three fields into a new object, so later changes to the cacheable record do
		/// not touch the IdentityListInfo.
		/// </summary>
		private static IdentityListInfoCacheable ToInfoCacheable(IdentityListInfo identityListInfo)
		{
			return new IdentityListInfoCacheable
			{
				IdentityListId = identityListInfo.IdentityListId,
				LastActivityTime = identityListInfo.LastActivityTime,
				IdentityList = identityListInfo.IdentityList,
			};
		}
	}
}
