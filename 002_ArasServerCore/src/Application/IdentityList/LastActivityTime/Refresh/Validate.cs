/*
 * Throws ArgumentNullException for a null request, and ArgumentException when the cacheable record
 * is null or its id is null or empty; otherwise it returns true.
 */
using System;

namespace Aras.Server.Core.Application.IdentityList.LastActivityTime.Refresh
{
	internal class Validate : IQuery<Request, bool>
	{
		public bool Ask(Request request)
		{
			if (request == null)
			{
				throw new ArgumentNullException(nameof(request));
			}

			if (request.IdentityListInfoCacheable == null)
			{
				throw new ArgumentException($"Value cannot be null: {nameof(request.IdentityListInfoCacheable)}");
			}

			if (string.IsNullOrEmpty(request.IdentityListInfoCacheable.IdentityListId))
			{
				throw new ArgumentException($"Value cannot be null or empty: {nameof(request.IdentityListInfoCacheable.IdentityListId)}");
			}

			return true;
		}
	}
}
