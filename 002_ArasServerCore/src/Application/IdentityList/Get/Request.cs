/*
 * Input for reading one identity-list row: the id to look up.
 */
namespace Aras.Server.Core.Application.IdentityList.Get
{
	internal class Request
	{
		public Request(string identityListId)
		{
			IdentityListId = identityListId;
		}

		public string IdentityListId { get; }
	}
}
