/*
 * The row as read back after the update, or null when the id had no row.
 */
namespace Aras.Server.Core.Application.IdentityList.LastActivityTime.TryUpdate
{
	internal class Response
	{
		public Response(IdentityListInfo identityListInfo)
		{
			IdentityListInfo = identityListInfo;
		}

		public IdentityListInfo IdentityListInfo { get; }
	}
}
