/*
 * Gives the SQL parameter name for an item id list and a WHERE fragment that filters [ID] through
 * GenerateTableOfIDs on that parameter.
 */
namespace Aras.Server.Core.AccessControl
{
	internal class IdListSqlParameter
	{
		internal static string Name { get { return "@itemIds"; } }
		/// <summary>
		/// The leading space lets this fragment be appended directly after a table name.
		/// </summary>
		internal static string InWhereClause { get { return " WHERE [ID] IN (SELECT ID FROM GenerateTableOfIDs(" + Name + "))"; } }
	}
}
