/*
 * The id list after all single quotes were removed.
 */
namespace Aras.Server.Core.Application.IdentityList.Id.ConvertListToValid
{
	internal class Response
	{
		public Response(string identityList)
		{
			IdentityList = identityList;
		}

		public string IdentityList { get; }
	}
}
