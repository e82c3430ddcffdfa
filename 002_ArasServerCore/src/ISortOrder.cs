/*
 * Declares sort order helpers: the maximum for a table and source id, and the next value after a
 * given int.
 */
namespace Aras.Server.Core
{
    internal interface ISortOrder
    {
        int GetMaxSortOrder(string tableName, string sourceId);
        int GetNextSortOrder(int currentValue);
    }
}
