/*
 * The identity-list text to be hashed into an id.
 */
namespace Aras.Server.Core.Application.IdentityList.Id.Generate
{
	internal class Request
	{
		public Request(string identityList)
		{
			IdentityList = identityList;
		}

		public string IdentityList { get; }
	}
}
