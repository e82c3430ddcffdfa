using System;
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

    /// <summary>
    /// Reads the named column of the current row through GetValue&lt;T&gt;, with T chosen at run time.
    /// </summary>
    public static object GetValueOfType(this IInnovatorDataSet dataSet, string name, Type type)
    {
        return typeof(IInnovatorDataSet)
            .GetMethod(nameof(dataSet.GetValue), new[] { typeof(string) })
            .MakeGenericMethod(type)
            .Invoke(dataSet, new object[] { name });
    }
}
