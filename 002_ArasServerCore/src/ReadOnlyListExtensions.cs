/*
 * Lazily yields list items from index count to the end; a negative count starts at zero and a
 * count past the end yields nothing.
 */
using System;
using System.Collections.Generic;

namespace Aras.Server.Core
{
  internal static class ReadOnlyListExtensions
  {
    public static IEnumerable<TSource> SkipByIndex<TSource>(
      this IReadOnlyList<TSource> source, int count)
    {
      if (source == null)
        throw new ArgumentNullException(nameof(source));

      if (count < 0)
        count = 0;

      for (int i = count; i < source.Count; i++)
        yield return source[i];
    }
  }
}
