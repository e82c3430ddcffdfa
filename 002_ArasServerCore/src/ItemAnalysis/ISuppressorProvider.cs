/*
 * Supplies one ItemSqlViolationSuppressor through a parameterless getter.
 */
using Aras.Server.ItemAnalysis.Suppressions;

namespace Aras.Server.Core.ItemAnalysis
{
    internal interface ISuppressorProvider
    {
        ItemSqlViolationSuppressor GetSuppressor();
    }
}
