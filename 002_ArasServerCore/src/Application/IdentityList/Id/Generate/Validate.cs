/*
 * Throws ArgumentNullException for a null request and ArgumentException when the list is null,
 * empty or only white space; otherwise it returns true.
 */
using System;

namespace Aras.Server.Core.Application.IdentityList.Id.Generate
{
	internal class Validate : IQuery<Request, bool>
	{
		public bool Ask(Request request)
		{
			if (request == null)
			{
				throw new ArgumentNullException(nameof(request));
			}

			if (string.IsNullOrWhiteSpace(request.IdentityList))
			{
				throw new ArgumentException($"Value cannot be null or white space: {nameof(request.IdentityList)}");
			}
			
			return true;
		}
	}
}
