/*
 * The row to update: its id, the new activity time and the list text. The flag, false by default,
 * also reads the stored list text back.
 */
namespace Aras.Server.Core.Application.IdentityList.LastActivityTime.TryUpdate
{
	internal class Request
	{
		public Request(IdentityListInfo identityListInfo, bool includeIdentityListToSelect = false)
		{
			IdentityListInfo = identityListInfo;
			IncludeIdentityListToSelect = includeIdentityListToSelect;
		}

		public IdentityListInfo IdentityListInfo { get; }
		
		public bool IncludeIdentityListToSelect { get; }
	}
}
