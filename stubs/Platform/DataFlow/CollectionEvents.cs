// Stand-in for the IDE platform's observable collections (JetBrains.DataFlow.ICollectionEvents, ListEvents)
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Lifetimes;

namespace JetBrains.DataFlow
{
  public enum AddRemove
  {
    Add,
    Remove
  }

  public class AddRemoveEventArgs<T>
  {
    public AddRemoveEventArgs(AddRemove action, T value)
    {
      Action = action;
      Value = value;
    }

    public AddRemove Action { get; }
    public T Value { get; }
  }

  public interface ICollectionEvents<T> : ICollection<T>
  {
    ISignal<AddRemoveEventArgs<T>> AddRemove { get; }
  }

  public interface IListEvents<T> : ICollectionEvents<T>
  {
  }

  public class ListEvents<T> : IListEvents<T>, IViewable<T>, IReadonlyListEvents<T>, IList<T>
  {
    private readonly List<T> myItems = new List<T>();

    public ListEvents(Lifetime lifetime, string name)
    {
      AddRemove = new AddRemoveSignal(lifetime, name + ".AddRemove", this);
    }

    public ListEvents(Lifetime lifetime, string name, IEnumerable<T> items) : this(lifetime, name)
    {
      myItems.AddRange(items);
    }

    public T this[int index]
    {
      get
      {
        lock (myItems)
          return myItems[index];
      }
      set
      {
        RemoveAt(index);
        Insert(index, value);
      }
    }

    public int IndexOf(T item)
    {
      lock (myItems)
        return myItems.IndexOf(item);
    }

    public void Insert(int index, T item)
    {
      lock (myItems)
        myItems.Insert(index, item);
      AddRemove.Fire(new AddRemoveEventArgs<T>(DataFlow.AddRemove.Add, item));
    }

    public void RemoveAt(int index)
    {
      T item;
      lock (myItems)
      {
        item = myItems[index];
        myItems.RemoveAt(index);
      }
      AddRemove.Fire(new AddRemoveEventArgs<T>(DataFlow.AddRemove.Remove, item));
    }

    /// <summary>
    /// Calls the handler for each item, now and when added, with a lifetime that ends when it is removed.
    /// </summary>
    public void View(Lifetime lifetime, Action<Lifetime, T> handler) => this.ForEachItemFreeThreaded(lifetime, handler);

    internal class AddRemoveSignal : Signal<AddRemoveEventArgs<T>>
    {
      public AddRemoveSignal(Lifetime lifetime, string name, ListEvents<T> collection) : base(lifetime, name)
      {
        Collection = collection;
      }

      public ListEvents<T> Collection { get; }
    }

    public ISignal<AddRemoveEventArgs<T>> AddRemove { get; }

    public int Count
    {
      get
      {
        lock (myItems)
          return myItems.Count;
      }
    }

    public bool IsReadOnly => false;

    public void Add(T item)
    {
      lock (myItems)
        myItems.Add(item);
      AddRemove.Fire(new AddRemoveEventArgs<T>(DataFlow.AddRemove.Add, item));
    }

    public bool Remove(T item)
    {
      lock (myItems)
      {
        if (!myItems.Remove(item))
          return false;
      }
      AddRemove.Fire(new AddRemoveEventArgs<T>(DataFlow.AddRemove.Remove, item));
      return true;
    }

    public void Clear()
    {
      foreach (var item in this.ToArray())
        Remove(item);
    }

    public bool Contains(T item)
    {
      lock (myItems)
        return myItems.Contains(item);
    }

    public void CopyTo(T[] array, int arrayIndex)
    {
      lock (myItems)
        myItems.CopyTo(array, arrayIndex);
    }

    public IEnumerator<T> GetEnumerator()
    {
      lock (myItems)
        return myItems.ToList().GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }

  public static class CollectionEventsEx
  {
    /// <summary>
    /// Calls the handler for the items already in the collection, then for each one added.
    /// </summary>
    public static void Advise_Add<T>(this ISignal<AddRemoveEventArgs<T>> signal, Lifetime lifetime, Action<AddRemoveEventArgs<T>> handler)
    {
      signal.Advise(lifetime, args =>
      {
        if (args.Action == DataFlow.AddRemove.Add)
          handler(args);
      });
      if (signal is ListEvents<T>.AddRemoveSignal { Collection: var collection })
        foreach (var item in collection.ToArray())
          handler(new AddRemoveEventArgs<T>(DataFlow.AddRemove.Add, item));
    }

    public static void Advise_Remove<T>(this ISignal<AddRemoveEventArgs<T>> signal, Lifetime lifetime, Action<AddRemoveEventArgs<T>> handler) =>
      signal.Advise(lifetime, args =>
      {
        if (args.Action == DataFlow.AddRemove.Remove)
          handler(args);
      });

    /// <summary>
    /// Keeps the target holding the items of the source while the lifetime lasts; they leave the target when it ends.
    /// </summary>
    public static void BridgeInto<T>(this ICollectionEvents<T> source, Lifetime lifetime, ICollectionEvents<T> target)
    {
      source.View(lifetime, item => target.Add(item), item => target.Remove(item));
      lifetime.OnTermination(() =>
      {
        foreach (var item in source.ToArray())
          target.Remove(item);
      });
    }

    public static void View<T>(this ICollectionEvents<T> collection, Lifetime lifetime, Action<T> onAdd, Action<T> onRemove)
    {
      collection.AddRemove.Advise_Add(lifetime, args => onAdd(args.Value));
      collection.AddRemove.Advise_Remove(lifetime, args => onRemove(args.Value));
    }

    /// <summary>
    /// The items of the inner collections of all items, following both levels while the lifetime lasts.
    /// </summary>
    public static ICollectionEvents<TResult> SelectMany<TSource, TResult>(this ICollectionEvents<TSource> collection, Lifetime lifetime, Func<TSource, ICollectionEvents<TResult>> selector)
    {
      var result = new ListEvents<TResult>(lifetime, "SelectMany");
      collection.ForEachItemFreeThreaded(lifetime, (itemLifetime, item) =>
        selector(item).View(itemLifetime, inner => result.Add(inner), inner => result.Remove(inner)));
      collection.AddRemove.Advise_Remove(lifetime, args =>
      {
        foreach (var inner in selector(args.Value).ToArray())
          result.Remove(inner);
      });
      return result;
    }

    public static bool RemoveFirstWhere<T>(this ICollectionEvents<T> collection, Func<T, bool> condition)
    {
      foreach (var item in collection.ToArray())
      {
        if (condition(item))
          return collection.Remove(item);
      }
      return false;
    }

    public static void ForEachItem<T>(this IReadonlyCollectionEvents<T> collection, Lifetime lifetime, Action<Lifetime, T> handler) =>
      ForEachItem(collection.AddRemove, collection, lifetime, handler);

    public static void ForEachItemFreeThreaded<T>(this ICollectionEvents<T> collection, Lifetime lifetime, Action<Lifetime, T> handler) =>
      ForEachItem(collection.AddRemove, collection, lifetime, handler);

    private static void ForEachItem<T>(ISignal<AddRemoveEventArgs<T>> addRemove, IEnumerable<T> collection, Lifetime lifetime, Action<Lifetime, T> handler)
    {
      var itemLifetimes = new Dictionary<T, LifetimeDefinition>();
      addRemove.Advise(lifetime, args =>
      {
        LifetimeDefinition definition;
        lock (itemLifetimes)
        {
          if (args.Action == DataFlow.AddRemove.Add)
          {
            definition = lifetime.CreateNested();
            itemLifetimes[args.Value] = definition;
          }
          else if (!itemLifetimes.Remove(args.Value, out definition))
            return;
        }
        if (args.Action == DataFlow.AddRemove.Add)
          handler(definition.Lifetime, args.Value);
        else
          definition.Terminate();
      });
      foreach (var item in collection.ToArray())
      {
        LifetimeDefinition definition;
        lock (itemLifetimes)
        {
          if (itemLifetimes.ContainsKey(item))
            continue;
          itemLifetimes[item] = definition = lifetime.CreateNested();
        }
        handler(definition.Lifetime, item);
      }
    }
  }
}
