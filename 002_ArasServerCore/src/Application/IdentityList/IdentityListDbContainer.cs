/*
 * Maps identity-list text to its hashed id through the process query, which also creates or
 * refreshes the stored record. SetIdentityList uses the text as given, remembers the id in
 * CurrentIdentityListId and then runs the clear-expired command. GetIdentityListId first validates
 * the list and strips its single quotes, and it leaves CurrentIdentityListId unchanged.
 */
using Aras.Server.Core.Application.IdentityList.ClearExpired;
using Aras.Server.Core.Application.IdentityList.Process;

namespace Aras.Server.Core.Application.IdentityList
{
	/// <summary>
	/// The attribute links this container to the Application cache segment through the item-type
	/// region that IdentityListInfoCacheable.GetItemTypeDependencies returns.
	/// </summary>
	[CacheDependency(CacheSegmentType.Application, typeof(IdentityListInfoCacheable), nameof(IdentityListInfoCacheable.GetItemTypeDependencies))]
	internal class IdentityListDbContainer : IIdentityListDbContainer
	{
		private readonly Query _processQuery;
		private readonly Command _clearExpiredCommand;
		private readonly Aras.Server.Core.Application.IdentityList.Id.ConvertListToValid.Query _convertIdListToValidQuery;

		public IdentityListDbContainer(
			Query processQuery,
			Command clearExpiredCommand,
			Aras.Server.Core.Application.IdentityList.Id.ConvertListToValid.Query convertIdListToValidQuery)
		{
			_processQuery = processQuery;
			_clearExpiredCommand = clearExpiredCommand;
			_convertIdListToValidQuery = convertIdListToValidQuery;
		}

		public string CurrentIdentityListId { get; private set; }

		public void SetIdentityList(string identitiesList)
		{
			string identityListId = ProcessIdentityList(identitiesList);
			// The id is stored before cleanup runs, so it stays set even if the clear-expired
			// command then throws.
			CurrentIdentityListId = identityListId;

			ClearExpiredIdentityLists();
		}

		public string GetIdentityListId(string identityList)
		{
			string convertedIdentityList = ConvertIdListToValid(identityList);
			return ProcessIdentityList(convertedIdentityList);
		}

		private string ProcessIdentityList(string identityList)
		{
			Request request = new Request(identityList);
			Response response = _processQuery.Ask(request);

			string identityListId = response.IdentityListId;

			return identityListId;
		}

		private void ClearExpiredIdentityLists()
		{
			_clearExpiredCommand.Execute();
		}

		private string ConvertIdListToValid(string identityList)
		{
			Aras.Server.Core.Application.IdentityList.Id.ConvertListToValid.Request request = new Aras.Server.Core.Application.IdentityList.Id.ConvertListToValid.Request(identityList);
			Aras.Server.Core.Application.IdentityList.Id.ConvertListToValid.Response response = _convertIdListToValidQuery.Ask(request);

			string convertedIdentityList = response.IdentityList;

			return convertedIdentityList;
		}
	}
}
