/*
 * Reads the highest sort order for a source id in a table and derives the next value.
 */
namespace Aras.Server.Core.Abstractions.Internal
{
    internal interface ISortOrder
    {
        int GetMaxSortOrder(string tableName, string sourceId);
        int GetNextSortOrder(int currentValue);
    }
}
