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

  public static class StringEx
  {
    public static string FormatEx(string format, params object[] args) => string.Format(System.Globalization.CultureInfo.InvariantCulture, format, args);
  }

  public static class StackTraceUtil
  {
    public static string CaptureStackTrace() => System.Environment.StackTrace;
  }

  public static class EmptyArray
  {
    public static T[] GetInstance<T>() => EmptyArray<T>.Instance;
  }

  public static class CollectionUtil
  {
    public static bool IsEmpty<T>(this IEnumerable<T> items) => !items.Any();

    public static IEnumerable<T> Concat<T>(this IEnumerable<T> items, params T[] more) => System.Linq.Enumerable.Concat(items, more);

    public static ICollection<T> AsCollection<T>(this IEnumerable<T> items) => items as ICollection<T> ?? items.ToList();

    /// <summary>
    /// The items and, depth first, all that the function gives under each of them; a null gives nothing.
    /// </summary>
    public static IEnumerable<T> Traverse<T>(this IEnumerable<T> items, Func<T, IEnumerable<T>> children) =>
      items.SelectMany(item => new[] {item}.Concat(children(item) is { } under ? under.Traverse(children) : Enumerable.Empty<T>()));

    public static IEnumerable<T> EmptyIfNull<T>(this IEnumerable<T> items) => items ?? Enumerable.Empty<T>();

    public static JetHashSet<T> ToJetHashSet<T>(this IEnumerable<T> items) => new JetHashSet<T>(items);

    public static bool IsNullOrEmpty<T>(this ICollection<T> items) => items == null || items.Count == 0;

    public static bool IsNullOrEmpty<T>(this IEnumerable<T> items) => items == null || !items.Any();

    public static JetHashSet<T> ToJetHashSet<T>(this IEnumerable<T> items, IEqualityComparer<T> comparer) => new JetHashSet<T>(items, comparer);

    public static IReadOnlyList<T> ToIReadOnlyList<T>(this IEnumerable<T> items) => items as IReadOnlyList<T> ?? items.ToList();

    public static T[] WrapInArray<T>(this T item) => new[] {item};

    public static IEnumerable<T> WhereNotNull<T>(this IEnumerable<T> items) where T : class => items.Where(item => item != null);

    public static IOrderedEnumerable<T> OrderBy<T>(this IEnumerable<T> items, IComparer<T> comparer) => items.OrderBy(item => item, comparer);

    public static IOrderedEnumerable<T> OrderBy<T>(this IEnumerable<T> items) => items.OrderBy(item => item, Comparer<T>.Default);

    /// <summary>
    /// The only item; when there are several, the first, and the error is logged.
    /// </summary>
    public static T SingleOrFirstErr<T>(this IEnumerable<T> items)
    {
      var list = items.Take(2).ToList();
      if (list.Count > 1)
        Logging.Logger.GetLogger(typeof(CollectionUtil)).Error("More than one item where one was expected");
      return list.Count > 0 ? list[0] : default;
    }

    public static TValue GetOrCreateValue<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, Func<TKey, TValue> create)
    {
      if (!dictionary.TryGetValue(key, out var value))
        dictionary[key] = value = create(key);
      return value;
    }

    public static IEnumerable<T> Union<T>(this IEnumerable<T> items, T item) => items.Union(new[] {item});

    public static TValue TryGetValue<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key) where TValue : class =>
      dictionary.TryGetValue(key, out var value) ? value : null;

    public static System.Text.StringBuilder AppendLine(this System.Text.StringBuilder builder, string format, params object[] args) => builder.AppendFormat(format, args).AppendLine();

    public static bool IsNullOrEmpty(this string text) => string.IsNullOrEmpty(text);

    /// <summary>
    /// The text in double quotes when it is empty or holds a blank or a quote, as a command line needs it.
    /// </summary>
    public static string QuoteIfNeeded(this string text) =>
      text.Length > 0 && text.IndexOfAny(new[] {' ', '\t', '"'}) < 0 ? text : "\"" + text.Replace("\"", "\\\"") + "\"";

    public static bool IsNullOrWhitespace(this string text) => string.IsNullOrWhiteSpace(text);

    public static T FirstNotNull<T>(this IEnumerable<T> items) where T : class => items.FirstOrDefault(item => item != null);

    /// <summary>
    /// The items with distinct keys, the first of each kept.
    /// </summary>
    public static IEnumerable<T> Distinct<T, TKey>(this IEnumerable<T> items, Func<T, TKey> key) => items.DistinctBy(key);

    public static IEnumerable<TResult> SelectNotNull<T, TResult>(this IEnumerable<T> items, Func<T, TResult> selector) where TResult : class =>
      items.Select(selector).Where(result => result != null);

    public static List<T> AsList<T>(this IEnumerable<T> items) => items as List<T> ?? items.ToList();

    public static HashSet<T> ToSet<T>(this IEnumerable<T> items) => new HashSet<T>(items);

    public static void AddRange<T>(this ISet<T> set, IEnumerable<T> items)
    {
      foreach (var item in items)
        set.Add(item);
    }

    public static void RemoveRange<T>(this ISet<T> set, IEnumerable<T> items)
    {
      foreach (var item in items)
        set.Remove(item);
    }

    public static string AggregateString<T>(this IEnumerable<T> items, string separator) => string.Join(separator, items);

    public static string PrintToString<T>(this IEnumerable<T> items) => items == null ? "null" : "[" + string.Join(", ", items) + "]";
  }

  public static class EmptySet<T>
  {
    public static readonly ISet<T> Instance = System.Collections.Immutable.ImmutableHashSet<T>.Empty;
  }

  /// <summary>
  /// An exception's text for a user: its message and those of the exceptions inside it.
  /// </summary>
  public sealed class RenderedException
  {
    public RenderedException(string message) => Message = message;

    public string Message { get; }

    public override string ToString() => Message;
  }

  public static class ExceptionEx
  {
    public static RenderedException RenderException(this Exception exception)
    {
      var messages = new List<string>();
      for (var current = exception; current != null; current = current.InnerException)
        messages.Add(current.Message);
      return new RenderedException(string.Join(" ---> ", messages));
    }

    /// <summary>
    /// Whether the exception is a cancellation, or an aggregate of cancellations only.
    /// </summary>
    public static bool IsOperationCanceled(this Exception exception) => exception switch
    {
      OperationCanceledException => true,
      AggregateException aggregate => aggregate.InnerExceptions.Count > 0 && aggregate.InnerExceptions.All(IsOperationCanceled),
      _ => false
    };
  }

  public static class EmptyList<T>
  {
    /// <summary>
    /// Instance is one mutable List shared by every caller, so an item added through any of these
    /// three members turns up in all of them; the platform's empty list is read-only.
    /// </summary>
    public static readonly List<T> Instance = new List<T>();
    public static IList<T> InstanceList => Instance;
    public static IEnumerable<T> Enumerable => Instance;
  }

  /// <summary>
  /// A major.minor version.
  /// </summary>
  public class Version2 : IComparable<Version2>
  {
    public Version2(uint major, uint minor)
    {
      Major = major;
      Minor = minor;
    }

    public uint Major { get; }
    public uint Minor { get; }

    public int CompareTo(Version2 other) => Major != other.Major ? Major.CompareTo(other.Major) : Minor.CompareTo(other.Minor);

    public static bool operator <(Version2 a, Version2 b) => a.CompareTo(b) < 0;

    public static bool operator >(Version2 a, Version2 b) => a.CompareTo(b) > 0;

    public override string ToString() => Major + "." + Minor;
  }

  public class JetHashSet<T> : HashSet<T>
  {
    public JetHashSet() { }

    public JetHashSet(IEnumerable<T> items) : base(items) { }

    public JetHashSet(IEnumerable<T> items, IEqualityComparer<T> comparer) : base(items, comparer) { }
  }

  public static class GuidEx
  {
    public static string ToUpperCurlyString(this Guid guid) => guid.ToString("B").ToUpperInvariant();
  }

  public static class StringUtil
  {
    public static bool IsNullOrEmpty(string text) => string.IsNullOrEmpty(text);

    public static string Join(IEnumerable<string> items, string separator) => string.Join(separator, items);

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

namespace JetBrains.Collections
{
  using JetBrains.Lifetimes;

  public static class DictionaryLifetimeEx
  {
    /// <summary>
    /// Adds the entry for as long as the lifetime lasts.
    /// </summary>
    public static void Add<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, Lifetime lifetime, TKey key, TValue value) =>
      lifetime.AddBracket(() => dictionary.Add(key, value), () => dictionary.Remove(key));

    public static TValue GetValueSafe<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue) =>
      key != null && dictionary.TryGetValue(key, out var value) ? value : defaultValue;
  }
}
