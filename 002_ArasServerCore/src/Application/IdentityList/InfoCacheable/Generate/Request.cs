/*
 * Carries the id, start time and list text for which a record is read or created.
 */
namespace Aras.Server.Core.Application.IdentityList.InfoCacheable.Generate
{
	internal class Request
	{
		public Request(IdentityListInfo identityListInfo)
		{
			IdentityListInfo = identityListInfo;
		}

		public IdentityListInfo IdentityListInfo { get; }
	}
}
