/*
 * Throws ArgumentNullException for a null request and ArgumentException for a null or empty id;
 * otherwise it returns true, so callers use it only for its throws.
 */
using System;

namespace Aras.Server.Core.Application.IdentityList.Get
{
	internal class Validate : IQuery<Request, bool>
	{
		public bool Ask(Request request)
		{
			if (request == null)
			{
				throw new ArgumentNullException(nameof(request));
			}

			if (string.IsNullOrEmpty(request.IdentityListId))
			{
				throw new ArgumentException($"Value cannot be null or empty: {nameof(request.IdentityListId)}");
			}

			return true;
		}
	}
}
