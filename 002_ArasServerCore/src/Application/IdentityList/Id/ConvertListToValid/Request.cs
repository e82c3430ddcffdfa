/*
 * The input list for conversion, where ids may be wrapped in single quotes.
 */
namespace Aras.Server.Core.Application.IdentityList.Id.ConvertListToValid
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
