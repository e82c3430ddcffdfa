/*
 * The 32-character hex id computed from the list text.
 */
namespace Aras.Server.Core.Application.IdentityList.Id.Generate
{
	internal class Response
	{
		public Response(string generatedId)
		{
			GeneratedId = generatedId;
		}

		public string GeneratedId { get; }
	}
}
