// Stand-in for the IDE platform's sequence helpers (JetBrains.Util.EnumerableCollectionEx)
using System.Collections.Generic;
using System.Linq;

namespace JetBrains.Util
{
  public static class EnumerableCollectionEx
  {
    public static IEnumerable<T> Concat<T>(this IEnumerable<T> items, T item) => Enumerable.Concat(items, new[] {item});
  }
}
