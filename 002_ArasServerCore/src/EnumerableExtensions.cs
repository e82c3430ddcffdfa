using System;
using System.Collections.Generic;

namespace Aras.Server.Core
{
  internal static class EnumerableExtensions
  {
    /// <summary>
    /// Created because can not use Enumerable.Intersect with more than one element with the same value.
    /// See https://stackoverflow.com/a/6727994
    /// </summary>
    /// <param name="first"></param>
    /// <param name="second"></param>
    /// <returns></returns>
    public static IEnumerable<TSource> IntersectWithDuplicates<TSource>(
      this IEnumerable<TSource> first, ISet<TSource> second)
    {
      if (first == null)
        throw new ArgumentNullException(nameof(first));
      if (second == null)
        throw new ArgumentNullException(nameof(second));

      foreach (var item in first)
      {
        if (second.Contains(item))
        {
          yield return item;
        }
      }
    }
  }
}
