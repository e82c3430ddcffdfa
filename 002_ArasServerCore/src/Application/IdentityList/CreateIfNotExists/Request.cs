/*
 * Input for the create command: the id, the last activity time and the list text to insert.
 */
namespace Aras.Server.Core.Application.IdentityList.CreateIfNotExists
{
	internal class Request
	{
		public Request(in IdentityListInfo identityListInfo)
		{
			IdentityListInfo = identityListInfo;
		}

		public IdentityListInfo IdentityListInfo { get; }
	}
}
