using System;
using Aras.Server.Core.AccessControl.Mandatory;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.GetItem.QueryDataInfo;

namespace Aras.Server.Core
{
	/// <summary>
	/// Picks the "where used" strategy by item type name and passes the needed services to its
	/// constructor.
	/// </summary>
	internal class WhereUsedImplementationFactory
	{
		public static IWhereUsedImplementation GetWhereUsedImplementation(string itemtype,
			ICacheItemType cacheItemType,
			ICacheRelationshipType cacheRelationshipType,
			ICacheXProperties cacheXProperties,
			IErrorLookup errorLookup,
			IGetItem getItem,
			IPermissions permissions,
			IEnvironmentAttributeModule environmentAttributeModule,
			ILogonUserInfo logonUserInfo,
			IWhereUsed whereUsed,
			IQueryDataInfoFactory queryDataInfoFactory)
		{
			// The comparison is ordinal and case-sensitive, so only the exact name "File" selects
			// the file strategy; every other name gets the common one.
			if (string.Equals(itemtype, "File", StringComparison.Ordinal))
			{
				return new FileWhereUsedImplementation(cacheItemType, errorLookup, getItem);
			}

			return new CommonWhereUsedImplementation(cacheItemType, cacheRelationshipType, cacheXProperties, errorLookup,
					getItem,
					logonUserInfo, permissions, environmentAttributeModule, whereUsed, queryDataInfoFactory);
		}
	}
}
