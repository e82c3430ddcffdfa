using System.Collections.Generic;
using Aras.Server.Core.Abstractions.Internal;

// ReSharper disable once CheckNamespace

namespace Aras.Server.Core.DBClasses;

internal static class InnovatorDataSetExtensions
{
    /// <summary>
    /// Yields the same data set object at each row, so callers must read the current row before the
    /// next MoveNext. The loop ends when Eof is true.
    /// </summary>
    public static IEnumerable<IInnovatorDataSet> Enumerate(this IInnovatorDataSet dataSet)
    {
        while (!dataSet.Eof)
        {
            yield return dataSet;
            dataSet.MoveNext();
        }
    }
}
