/*
 * True when the update interval has fully passed since the last activity time.
 */
namespace Aras.Server.Core.Application.IdentityList.LastActivityTime.IsNowTimeToUpdate
{
	internal class Response
	{
		public Response(bool isNowTimeToUpdate)
		{
			IsNowTimeToUpdate = isNowTimeToUpdate;
		}

		public bool IsNowTimeToUpdate { get; }
	}
}
