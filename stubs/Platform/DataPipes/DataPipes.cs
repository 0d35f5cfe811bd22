// Stand-in for the shared libraries' observable values and their settings binding (JetBrains.Common.Util.DataPipes)
using System;
using System.Linq.Expressions;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;

namespace JetBrains.Common.Util.DataPipes
{
  public interface IDataProvider<T>
  {
    T Value { get; }
    ISignal<T> Changed { get; }
  }

  public interface IDataController<T> : IDataProvider<T>
  {
    new T Value { get; set; }
  }

  public class DataController<T> : IDataController<T>
  {
    private readonly Func<T> myGet;
    private readonly Action<T> mySet;
    private readonly Signal<T> myChanged = new Signal<T>("DataController.Changed");

    public DataController(Func<T> get, Action<T> set)
    {
      myGet = get;
      mySet = set;
    }

    public ISignal<T> Changed => myChanged;

    public T Value
    {
      get => myGet();
      set
      {
        if (Equals(myGet(), value))
          return;
        mySet(value);
        myChanged.Fire(value);
      }
    }
  }

  public static class DataProviders
  {
    public static IDataController<T> Create<T>(T value) => new DataController<T>(() => value, newValue => value = newValue);
  }

  public static class SettingsDataPipesEx
  {
    /// <summary>
    /// A value whose reads and writes go to the settings entry while the lifetime lasts.
    /// </summary>
    public static IDataController<TValue> GetValueController<TKey, TValue>(this IContextBoundSettingsStore store, Lifetime lifetime, Expression<Func<TKey, TValue>> entry) =>
      new DataController<TValue>(() => store.GetValue(entry), value =>
      {
        if (lifetime.IsAlive)
          store.SetValue(entry, value);
      });
  }
}
