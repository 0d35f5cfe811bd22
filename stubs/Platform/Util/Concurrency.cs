// Stand-in for the IDE platform's locks, lifetime helpers, viewable collections and the small collection and task helpers the parts call (JetBrains.Util.*, JetBrains.DataFlow, JetBrains.Lifetimes)
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;

namespace JetBrains.Annotations
{
  [AttributeUsage(AttributeTargets.All)]
  public sealed class ThreadSafeAttribute : Attribute { }
}

namespace JetBrains.Util.Concurrency
{
  public static class ReaderWriterLockSlimEx
  {
    public static IDisposable UsingReadLock(this ReaderWriterLockSlim rwLock)
    {
      rwLock.EnterReadLock();
      return new Releaser(rwLock.ExitReadLock);
    }

    public static IDisposable UsingWriteLock(this ReaderWriterLockSlim rwLock)
    {
      rwLock.EnterWriteLock();
      return new Releaser(rwLock.ExitWriteLock);
    }

    private sealed class Releaser : IDisposable
    {
      private readonly Action myRelease;

      public Releaser(Action release)
      {
        myRelease = release;
      }

      public void Dispose() => myRelease();
    }
  }

  public interface ISync
  {
    IDisposable Using();
  }

  public static class SyncExtensions
  {
    public static IDisposable Using(ISync sync) => sync.Using();
  }

  public class ReadWriteLock
  {
    private readonly ReaderWriterLockSlim myLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

    public ReadWriteLock()
    {
      ReadLock = new Sync(myLock.EnterReadLock, myLock.ExitReadLock);
      WriteLock = new Sync(myLock.EnterWriteLock, myLock.ExitWriteLock);
    }

    public ISync ReadLock { get; }
    public ISync WriteLock { get; }

    private class Sync : ISync
    {
      private readonly Action myEnter;
      private readonly Action myExit;

      public Sync(Action enter, Action exit)
      {
        myEnter = enter;
        myExit = exit;
      }

      public IDisposable Using()
      {
        myEnter();
        return new Exit(myExit);
      }

      private class Exit : IDisposable
      {
        private readonly Action myExit;
        public Exit(Action exit) => myExit = exit;
        public void Dispose() => myExit();
      }
    }
  }

  public class ReentrantWriterPreferenceReadWriteLock : ReadWriteLock
  {
  }
}

namespace JetBrains.Util
{
  public readonly struct BinarySearchResult<T>
  {
    public BinarySearchResult(int firstNotBelow, int lastNotAbove)
    {
      NearestIndexNotBelowTargetOrCount = firstNotBelow;
      NearestIndexNotAboveTargetOrMinus1 = lastNotAbove;
    }

    public int NearestIndexNotBelowTargetOrCount { get; }
    public int NearestIndexNotAboveTargetOrMinus1 { get; }
  }

  public static class BinarySearchUtil
  {
    /// <summary>
    /// Searches a list sorted by the comparison with the target (negative: below it, 0: at it, positive: above it).
    /// </summary>
    public static BinarySearchResult<T> BinarySearchEx<T>(this IList<T> list, Func<T, int> compareToTarget)
    {
      var firstNotBelow = list.Count;
      var low = 0;
      var high = list.Count - 1;
      while (low <= high)
      {
        var middle = (low + high) / 2;
        if (compareToTarget(list[middle]) < 0)
          low = middle + 1;
        else
        {
          firstNotBelow = middle;
          high = middle - 1;
        }
      }
      var lastNotAbove = -1;
      low = 0;
      high = list.Count - 1;
      while (low <= high)
      {
        var middle = (low + high) / 2;
        if (compareToTarget(list[middle]) > 0)
          high = middle - 1;
        else
        {
          lastNotAbove = middle;
          low = middle + 1;
        }
      }
      return new BinarySearchResult<T>(firstNotBelow, lastNotAbove);
    }

    /// <summary>
    /// The index of an item at the target in a list sorted by the comparison with it, or a negative number when none is.
    /// </summary>
    public static int BinarySearch<T>(this IList<T> list, Func<T, int> compareToTarget)
    {
      var result = list.BinarySearchEx(compareToTarget);
      return result.NearestIndexNotBelowTargetOrCount <= result.NearestIndexNotAboveTargetOrMinus1 ? result.NearestIndexNotBelowTargetOrCount : -1;
    }
  }

  public static class EmptyAction<T>
  {
    public static readonly Action<T> Instance = _ => { };
  }

  public class OneToSetMap<TKey, TValue>
  {
    private readonly Dictionary<TKey, HashSet<TValue>> myMap = new Dictionary<TKey, HashSet<TValue>>();

    public void Add(TKey key, TValue value)
    {
      if (!myMap.TryGetValue(key, out var values))
        myMap[key] = values = new HashSet<TValue>();
      values.Add(value);
    }

    public void RemoveKey(TKey key) => myMap.Remove(key);

    public void Remove(TKey key, TValue value)
    {
      if (myMap.TryGetValue(key, out var values) && values.Remove(value) && values.Count == 0)
        myMap.Remove(key);
    }

    /// <summary>
    /// A copy of the key's values; empty for an unknown key.
    /// </summary>
    public ISet<TValue> GetValuesSafe(TKey key) => myMap.TryGetValue(key, out var values) ? new HashSet<TValue>(values) : new HashSet<TValue>();

    public ICollection<TValue> Values => myMap.Values.SelectMany(values => values).ToList();
  }

  public static class SequenceEx
  {
    public static IList<T> AsIList<T>(this IEnumerable<T> items) => items as IList<T> ?? items.ToList();

    public static HashSet<T> AsSet<T>(this IEnumerable<T> items) => items as HashSet<T> ?? new HashSet<T>(items);

    public static bool IsSingle<T>(this IEnumerable<T> items) => items.Take(2).Count() == 1;

    public static string Join(this IEnumerable<string> items, string separator) => string.Join(separator, items);

    /// <summary>
    /// Visits the item and its descendants, depth first.
    /// </summary>
    public static void Dfs<T>(this T item, Func<T, IEnumerable<T>> children, Action<T> visit)
    {
      visit(item);
      foreach (var child in children(item) ?? Enumerable.Empty<T>())
        child.Dfs(children, visit);
    }

    public static TimeSpan Milliseconds(this int count) => TimeSpan.FromMilliseconds(count);

    /// <summary>
    /// Makes the running task wait for this one before it completes.
    /// </summary>
    public static Task AttachedToParent(this Task task) => task.ContinueWith(_ => { }, TaskContinuationOptions.AttachedToParent);
  }
}

namespace JetBrains.Lifetimes
{
  /// <summary>
  /// A series of lifetimes nested in one: starting the next ends the previous.
  /// </summary>
  public class SequentialLifetimes
  {
    private readonly Lifetime myLifetime;
    private LifetimeDefinition myCurrent;

    public SequentialLifetimes(Lifetime lifetime)
    {
      myLifetime = lifetime;
    }

    public void Next(Action<Lifetime> action)
    {
      myCurrent?.Terminate();
      myCurrent = myLifetime.CreateNested();
      action(myCurrent.Lifetime);
    }
  }

  public readonly struct LifetimeResult
  {
    public LifetimeResult(bool succeed)
    {
      Succeed = succeed;
    }

    public bool Succeed { get; }
  }

  public static class LifetimeEx
  {
    /// <summary>
    /// wrapExceptions is ignored here, so an exception from the action propagates, and nothing
    /// holds off termination while the action runs. The Lifetimes library's TryExecute instead
    /// catches the exception into its result when asked, and makes termination wait for a running
    /// action.
    /// </summary>
    public static LifetimeResult TryExecute(this Lifetime lifetime, Action action, bool wrapExceptions = false)
    {
      if (lifetime.IsNotAlive)
        return new LifetimeResult(false);
      action();
      return new LifetimeResult(true);
    }

    public static CancellationToken ToCancellationToken(this Lifetime lifetime)
    {
      var source = new CancellationTokenSource();
      lifetime.OnTermination(source.Cancel);
      return source.Token;
    }

  }
}

namespace JetBrains.DataFlow
{
  using JetBrains.Util;

  public interface IViewable<T>
  {
    void View(Lifetime lifetime, Action<Lifetime, T> handler);
  }

  public interface IReadonlyCollectionEvents<T> : IEnumerable<T>
  {
    ISignal<AddRemoveEventArgs<T>> AddRemove { get; }
    bool Contains(T item);
  }

  public interface IReadonlyListEvents<T> : IReadonlyCollectionEvents<T>
  {
  }

  /// <summary>
  /// A collection whose items can be added for a lifetime.
  /// </summary>
  public class CollectionEvents<T> : ListEvents<T>
  {
    public CollectionEvents(Lifetime lifetime, string name) : base(lifetime, name)
    {
    }

    public void Add(Lifetime lifetime, T item) => lifetime.AddBracket(() => Add(item), () => Remove(item));
  }

  public static class DataFlowEx
  {
    public static void LogFirings<T>(this ISignal<T> signal, Lifetime lifetime, ILogger logger) =>
      signal.Advise(lifetime, value => logger.Trace($"fired: {value}"));

    public static void LogFirings(this ISimpleSignal signal, Lifetime lifetime, ILogger logger) =>
      signal.Advise(lifetime, () => logger.Trace("fired"));

    public static void FlowInto<T>(this ISignal<T> signal, Lifetime lifetime, ISimpleSignal target) => signal.Advise(lifetime, _ => target.Fire());

    public static void FlowInto(this ISimpleSignal signal, Lifetime lifetime, ISimpleSignal target) => signal.Advise(lifetime, target.Fire);

    public static void Advise_NoAcknowledgement<T>(this ISignal<PropertyChangedEventArgs<T>> signal, Lifetime lifetime, Action<PropertyChangedEventArgs<T>> handler)
    {
      var acknowledged = false;
      signal.Advise(lifetime, args =>
      {
        if (acknowledged)
          handler(args);
      });
      acknowledged = true;
    }
  }
}

namespace JetBrains.Util
{
  using JetBrains.DataFlow;

  public static class PropertyWhenEx
  {
    /// <summary>
    /// Calls the handler each time the property becomes true, with a lifetime that ends when it stops being true.
    /// </summary>
    public static void WhenTrue(this IProperty<bool> property, Lifetime lifetime, Action<Lifetime> handler)
    {
      LifetimeDefinition current = null;
      lifetime.OnTermination(() => current?.Terminate());
      property.Change.Advise(lifetime, args =>
      {
        if (args.New && current == null)
          handler((current = lifetime.CreateNested()).Lifetime);
        else if (!args.New && current != null)
        {
          current.Terminate();
          current = null;
        }
      });
    }

    public static void WhenTrueOnce(this IProperty<bool> property, Lifetime lifetime, Action action)
    {
      var definition = lifetime.CreateNested();
      property.Change.Advise(definition.Lifetime, args =>
      {
        if (!args.New || !definition.IsAlive)
          return;
        definition.Terminate();
        action();
      });
    }

  }
}

namespace JetBrains.Util.Threading
{
  public class SynchronizedLifetime
  {
    private readonly Lifetime myLifetime;

    public SynchronizedLifetime(Lifetime lifetime)
    {
      myLifetime = lifetime;
    }

    /// <summary>
    /// Runs the action unless the lifetime has ended; tells whether it ran.
    /// </summary>
    public bool ExecuteIfNotTerminated(Action action)
    {
      lock (this)
      {
        if (myLifetime.IsNotAlive)
          return false;
        action();
        return true;
      }
    }

    /// <summary>
    /// The function's result, or the default when the lifetime has ended.
    /// </summary>
    public T ExecuteIfNotTerminated<T>(Func<T> function)
    {
      var result = default(T);
      ExecuteIfNotTerminated(() => { result = function(); });
      return result;
    }
  }
}

namespace JetBrains.Util.DataStructures.Caches
{
  /// <summary>
  /// Values made once per key and kept until the lifetime they were made with ends.
  /// </summary>
  public class LifetimeAwareCache<TKey, TValue> where TValue : class
  {
    private readonly Lifetime myLifetime;
    private readonly System.Collections.Generic.Dictionary<TKey, TValue> myValues = new System.Collections.Generic.Dictionary<TKey, TValue>();

    public LifetimeAwareCache(Lifetime lifetime) => myLifetime = lifetime;

    public TValue GetOrCreate(Lifetime lifetime, TKey key, Func<Lifetime, TKey, TValue> create)
    {
      lock (myValues)
      {
        if (myValues.TryGetValue(key, out var value))
          return value;
        var definition = myLifetime.CreateNested();
        lifetime.OnTermination(definition.Terminate);
        var valueLifetime = definition.Lifetime;
        value = create(valueLifetime, key);
        if (value != null)
        {
          myValues[key] = value;
          valueLifetime.OnTermination(() => { lock (myValues) myValues.Remove(key); });
        }
        return value;
      }
    }
  }
}

namespace JetBrains.Util.DataStructures
{
  /// <summary>
  /// A hash set that may be filled and read from several threads.
  /// </summary>
  public class ChunkHashSet<T>
  {
    private readonly System.Collections.Generic.HashSet<T> mySet = new System.Collections.Generic.HashSet<T>();

    public bool Contains(T item)
    {
      lock (mySet)
        return mySet.Contains(item);
    }

    public void AddRange(System.Collections.Generic.IEnumerable<T> items)
    {
      lock (mySet)
        mySet.UnionWith(items);
    }

    public void Clear()
    {
      lock (mySet)
        mySet.Clear();
    }
  }

  /// <summary>
  /// Keys to lists of values; a key without values gives an empty list.
  /// </summary>
  public class OneToListMap<TKey, TValue>
  {
    private readonly System.Collections.Generic.Dictionary<TKey, System.Collections.Generic.List<TValue>> myMap =
      new System.Collections.Generic.Dictionary<TKey, System.Collections.Generic.List<TValue>>();

    public System.Collections.Generic.IList<TValue> this[TKey key] => myMap.TryGetValue(key, out var values) ? values : new TValue[0];

    public void Add(TKey key, TValue value)
    {
      if (!myMap.TryGetValue(key, out var values))
        myMap[key] = values = new System.Collections.Generic.List<TValue>();
      values.Add(value);
    }
  }

  /// <summary>
  /// Keys to lists of values, in the order the keys were first added.
  /// </summary>
  public class CompactOneToListMap<TKey, TValue> : System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<TKey, System.Collections.Generic.IList<TValue>>>
  {
    private readonly System.Collections.Generic.Dictionary<TKey, System.Collections.Generic.IList<TValue>> myMap;
    private readonly System.Collections.Generic.List<TKey> myKeys = new System.Collections.Generic.List<TKey>();

    public CompactOneToListMap(System.Collections.Generic.IEqualityComparer<TKey> comparer = null)
    {
      myMap = new System.Collections.Generic.Dictionary<TKey, System.Collections.Generic.IList<TValue>>(comparer);
    }

    public System.Collections.Generic.IList<TValue> this[TKey key] => myMap.TryGetValue(key, out var values) ? values : new TValue[0];

    public bool ContainsKey(TKey key) => myMap.ContainsKey(key);

    public void AddValue(TKey key, TValue value)
    {
      if (!myMap.TryGetValue(key, out var values))
      {
        myMap[key] = values = new System.Collections.Generic.List<TValue>();
        myKeys.Add(key);
      }
      values.Add(value);
    }

    public System.Collections.Generic.IEnumerable<TValue> AllValues => System.Linq.Enumerable.SelectMany(myKeys, key => myMap[key]);

    public System.Collections.Generic.IEnumerator<System.Collections.Generic.KeyValuePair<TKey, System.Collections.Generic.IList<TValue>>> GetEnumerator() =>
      System.Linq.Enumerable.Select(myKeys, key => new System.Collections.Generic.KeyValuePair<TKey, System.Collections.Generic.IList<TValue>>(key, myMap[key])).GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
  }
}

namespace JetBrains.Threading
{
  public static class JetDispatcher
  {
    /// <summary>
    /// Waits while the condition holds.
    /// </summary>
    public static void RunOrSleep(Func<bool> condition)
    {
      while (condition())
        Thread.Sleep(10);
    }
  }
}

namespace JetBrains.dotCover.Shared.Tasks
{
  public static class TaskEx
  {
    /// <summary>
    /// Continues with the result on the scheduler while the lifetime lasts; a fault or cancellation of the task passes on.
    /// </summary>
    public static Task<TResult> ContinueWithExceptionPropagation<T, TResult>(this Task<T> task, Func<T, TResult> continuation, Lifetime lifetime, TaskScheduler scheduler) =>
      task.ContinueWith(t =>
      {
        if (lifetime.IsNotAlive)
          throw new OperationCanceledException();
        return continuation(t.Result);
      }, CancellationToken.None, TaskContinuationOptions.None, scheduler);

    /// <summary>
    /// Continues on the scheduler unless the lifetime has ended by then.
    /// </summary>
    public static Task ContinueWith<T>(this Task<T> task, Action<Task<T>> continuation, Lifetime lifetime, TaskContinuationOptions options, TaskScheduler scheduler) =>
      task.ContinueWith(t =>
      {
        if (lifetime.IsAlive)
          continuation(t);
      }, CancellationToken.None, options, scheduler);

    public static void FlowInto<T>(this Task<T> task, TaskCompletionSource<T> target, TaskScheduler scheduler) =>
      task.ContinueWith(t =>
      {
        if (t.IsFaulted)
          target.TrySetException(t.Exception.InnerExceptions);
        else if (t.IsCanceled)
          target.TrySetCanceled();
        else
          target.TrySetResult(t.Result);
      }, CancellationToken.None, TaskContinuationOptions.None, scheduler);
  }
}
