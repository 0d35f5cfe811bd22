// Stand-in for the IDE platform's bindable collections (JetBrains.Application.UI.BindableLinq)
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace JetBrains.Application.UI.BindableLinq.Interfaces
{
  public interface IBindableCollection<T> : IList<T>, INotifyCollectionChanged, IDisposable
  {
    void AddRange(IEnumerable<T> items);
    void RemoveRange(IEnumerable<T> items);
    void Reset(IEnumerable<T> items);
  }
}

namespace JetBrains.Application.UI.BindableLinq.Collections
{
  using JetBrains.Application.UI.BindableLinq.Interfaces;

  public class BindableCollection<T> : ObservableCollection<T>, IBindableCollection<T>
  {
    public void AddRange(IEnumerable<T> items)
    {
      foreach (var item in items.ToList())
        Add(item);
    }

    public void RemoveRange(IEnumerable<T> items)
    {
      foreach (var item in items.ToList())
        Remove(item);
    }

    /// <summary>
    /// Replaces the items: each old one is removed, then each new one added.
    /// </summary>
    public void Reset(IEnumerable<T> items)
    {
      var newItems = items.ToList();
      RemoveRange(this.ToList());
      AddRange(newItems);
    }

    public void Dispose() => ClearItems();
  }
}

namespace JetBrains.Application.UI.BindableLinq.Dependencies.Instances
{
  /// <summary>
  /// Calls its handlers for the items later added to or removed from the collection, until disposed.
  /// </summary>
  public class ElementActioner<T> : IDisposable
  {
    private readonly INotifyCollectionChanged myCollection;
    private readonly Action<T> myOnAdded;
    private readonly Action<T> myOnRemoved;

    private ElementActioner(INotifyCollectionChanged collection, Action<T> onAdded, Action<T> onRemoved)
    {
      myCollection = collection;
      myOnAdded = onAdded;
      myOnRemoved = onRemoved;
      collection.CollectionChanged += OnChanged;
    }

    public static IDisposable Create(INotifyCollectionChanged collection, Action<T> onAdded, Action<T> onRemoved) =>
      new ElementActioner<T>(collection, onAdded, onRemoved);

    private void OnChanged(object sender, NotifyCollectionChangedEventArgs args)
    {
      foreach (var item in args.OldItems?.Cast<T>() ?? Enumerable.Empty<T>())
        myOnRemoved(item);
      foreach (var item in args.NewItems?.Cast<T>() ?? Enumerable.Empty<T>())
        myOnAdded(item);
    }

    public void Dispose() => myCollection.CollectionChanged -= OnChanged;
  }
}
