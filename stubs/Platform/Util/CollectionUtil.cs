// Stand-in for the IDE platform's collection and string helpers (JetBrains.Util)
using System;
using System.Collections.Generic;
using System.Linq;

namespace JetBrains.Util
{
  public static class EmptyArray<T>
  {
    public static readonly T[] Instance = new T[0];
  }

  public static class CollectionUtil
  {
    public static bool IsEmpty<T>(this IEnumerable<T> items) => !items.Any();

    public static IEnumerable<T> Concat<T>(this IEnumerable<T> items, T item) => items.Append(item);

    public static IEnumerable<T> EmptyIfNull<T>(this IEnumerable<T> items) => items ?? Enumerable.Empty<T>();

    public static JetHashSet<T> ToJetHashSet<T>(this IEnumerable<T> items) => new JetHashSet<T>(items);
  }

  public class JetHashSet<T> : HashSet<T>
  {
    public JetHashSet(IEnumerable<T> items) : base(items) { }
  }

  public static class StringUtil
  {
    public static string[] SplitByNewLine(this string text) => text.Split(new[] {"\r\n", "\n", "\r"}, StringSplitOptions.None);
  }
}

namespace JetBrains.Util.Special
{
  public static class SpecialEx
  {
    public static bool IsAnyOf<T>(this T value, params T[] candidates) => candidates.Contains(value);
  }
}
