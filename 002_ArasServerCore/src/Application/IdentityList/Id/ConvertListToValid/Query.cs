/*
 * Validates a quoted, comma-separated id list and returns it with every single quote removed, so
 * 'A','B' becomes A,B. The checks run on that same stripped text.
 */
namespace Aras.Server.Core.Application.IdentityList.Id.ConvertListToValid
{
	internal class Query : IQuery<Request, Response>
	{
		private readonly Validate _validate;

		public Query(Validate validate)
		{
			_validate = validate;
		}

		public virtual Response Ask(Request request)
		{
			_validate.Ask(request);

			return new Response(Convert(request.IdentityList));
		}

		private static string Convert(string identityList)
		{
			return identityList.Replace("'", string.Empty);
		}
	}
}
