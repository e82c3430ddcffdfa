/*
 * Finds an environment attribute by name in the permissions cache, and throws a localized error
 * when none matches.
 */
using System;
using System.Linq;
using System.Globalization;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.AccessControl.Mandatory.Queries
{
	internal class FindEnvironmentAttributeByNameQuery : IQuery<FindEnvironmentAttributeByNameContext, EnvironmentAttributeInfo>
	{
		private readonly ICachePermissions _permissionsCache;
		private readonly IErrorLookup _errorLookup;

		public FindEnvironmentAttributeByNameQuery(ICachePermissions permissionsCache, IErrorLookup errorLookup)
		{
			_permissionsCache = permissionsCache;
			_errorLookup = errorLookup;
		}

		public EnvironmentAttributeInfo Ask(FindEnvironmentAttributeByNameContext context)
		{
			if (context == null)
			{
				throw new ArgumentNullException("context");
			}

			// Names match ordinally, so case counts: "Foo" does not match "foo"; if names repeat,
			// the first in cache order wins.
			var environmentAttributeInfo = _permissionsCache.GetPolicyAccessEnvironmentAttributes().FirstOrDefault(a => String.Equals(a.Name, context.Name, StringComparison.Ordinal));

			if (environmentAttributeInfo == null)
			{
				// The message template comes from the error lookup under this key, formatted with
				// the requested name as its only argument.
				var message =
					String.Format(
						CultureInfo.InvariantCulture,
						_errorLookup.Lookup("mp_EnvironmentAttributeNotExist"),
						context.Name);
				throw new InvalidOperationException(message);
			}

			return environmentAttributeInfo;
		}
	}
}
