/*
 * Builds identity id containers either from a database and user or from alias and full identity
 * lists; a holder keeps one container for later reads.
 */
using System.Collections.Generic;
using Aras.Server.Core;
using Aras.Server.Core.Application.IdentityList;

namespace Aras.Server.Security
{
	internal interface IIdentitiesContainerFactory
	{
		IIdentityIdsContainer Create(IInnovatorDatabase db, string userId);

		IIdentityIdsContainer Create(IEnumerable<string> aliasIdentitiesList, IEnumerable<string> allIdentitiesList);
	}

	internal interface IIdentityIdsContainerHolder
	{
		IIdentityIdsContainer Container { get; }

		void Hold(IIdentityIdsContainer identityListManager);
	}

	/// <summary>
	/// Byte-backed; Granted is zero, so a default value means granted.
	/// </summary>
	internal enum IdentityGrant : byte
	{
		Granted = 0,
		Revoked = 1,
	}
}
