/*
 * Declares the mandatory access control hook for fetch-permissions results, plus three SQL
 * generators. Each generator turns an item-id query context into a SqlQuery for classifications,
 * defined x-properties or x-properties.
 */
namespace Aras.Server.Core.AccessControl.FetchPermissions.Mac
{
	internal interface IMacHandler
	{
		/// <summary>
		/// Returns nothing, so any change lands on the result object passed in.
		/// </summary>
		void HandleResultWithMacLogic(ItemTypeInfo itemType, FetchPermissionsResult result);
	}
}

namespace Aras.Server.Core.AccessControl.FetchPermissions.Mac.XClassifications
{
	internal interface IFetchXClassClassificationsSqlGenerator
	{
		SqlQuery GetSqlQuery(XClassClassificationsByItemIdQueryContext args);
	}
}

namespace Aras.Server.Core.AccessControl.FetchPermissions.Mac.XDefined
{
	internal interface IFetchXPropertyDefinedSqlGenerator
	{
		SqlQuery GetSqlQuery(XPropertyDefinedByItemIdQueryContext args);
	}
}

namespace Aras.Server.Core.AccessControl.FetchPermissions.Mac.XProperty
{
	internal interface IXPropertiesSqlGenerator
	{
		SqlQuery GetSqlQuery(XPropertiesByItemIdQueryContext args);
	}
}
