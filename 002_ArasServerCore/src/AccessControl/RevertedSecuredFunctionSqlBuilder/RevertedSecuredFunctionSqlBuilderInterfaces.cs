/*
 * A factory makes a builder for one item type. The builder still takes an item type and a page
 * range of ids, and returns a SqlQuery.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.AccessControl.RevertedSecuredFunctionSqlBuilder
{
	internal interface IRevertedSecuredFunctionSqlBuilder
	{
		Aras.Server.Core.AccessControl.FetchPermissions.SqlQuery GetQuery(ItemTypeInfo typeInfo, IEnumerable<string> idList, int pageBeginNumber, int pageEndNumber);
	}

	internal interface IRevertedSecuredFunctionSqlBuilderFactory
	{
		IRevertedSecuredFunctionSqlBuilder Create(ItemTypeInfo itemType);
	}
}
