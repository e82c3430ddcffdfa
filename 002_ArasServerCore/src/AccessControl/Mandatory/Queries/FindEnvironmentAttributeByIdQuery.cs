/*
 * Finds an environment attribute by id among the policy access environment attributes in the
 * permissions cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace Aras.Server.Core.AccessControl.Mandatory.Queries
{
	internal class FindEnvironmentAttributeByIdQuery : IQuery<FindEnvironmentAttributeByIdContext, EnvironmentAttributeInfo>
	{
		private readonly ICachePermissions _permissionsCache;

		public FindEnvironmentAttributeByIdQuery(ICachePermissions permissionsCache)
		{
			_permissionsCache = permissionsCache;
		}

		public EnvironmentAttributeInfo Ask(FindEnvironmentAttributeByIdContext context)
		{
			if (context == null)
			{
				throw new System.ArgumentNullException("context");
			}

			// Ids are compared with GuidModuleInternal.EqualityComparer; if no attribute matches,
			// First throws InvalidOperationException with no lookup message.
			return
				_permissionsCache.GetPolicyAccessEnvironmentAttributes().First(a => GuidModuleInternal.EqualityComparer.Equals(a.Id, context.Id));
		}
	}

}
