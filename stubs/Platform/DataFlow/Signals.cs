// Stand-in for the IDE platform's data flow signals and properties (JetBrains.DataFlow)
using System;
using System.Collections.Generic;
using JetBrains.Lifetimes;

namespace JetBrains.DataFlow
{
  public interface ISignal<T>
  {
    void Advise(Lifetime lifetime, Action<T> handler);
    void Fire(T value);
  }

  public class Signal<T> : ISignal<T>
  {
    private readonly List<Action<T>> myHandlers = new List<Action<T>>();

    public Signal(string name)
    {
    }

    public Signal(Lifetime lifetime, string name) : this(name)
    {
      lifetime.OnTermination(() =>
      {
        lock (myHandlers)
          myHandlers.Clear();
      });
    }

    public virtual void Advise(Lifetime lifetime, Action<T> handler)
    {
      if (lifetime.IsNotAlive)
        return;
      lock (myHandlers)
        myHandlers.Add(handler);
      lifetime.OnTermination(() =>
      {
        lock (myHandlers)
          myHandlers.Remove(handler);
      });
    }

    public void Fire(T value)
    {
      Action<T>[] handlers;
      lock (myHandlers)
        handlers = myHandlers.ToArray();
      foreach (var handler in handlers)
        handler(value);
    }
  }

  public class PropertyChangedEventArgs<T>
  {
    public PropertyChangedEventArgs(bool hasOld, T old, bool hasNew, T @new)
    {
      HasOld = hasOld;
      Old = old;
      HasNew = hasNew;
      New = @new;
    }

    public bool HasOld { get; }
    public T Old { get; }
    public bool HasNew { get; }
    public T New { get; }
  }

  public interface IProperty<T>
  {
    T Value { get; set; }
    ISignal<PropertyChangedEventArgs<T>> Change { get; }
  }

  public class Property<T> : IProperty<T>
  {
    private readonly ChangeSignal myChange;
    private T myValue;

    public Property(string name)
    {
      myChange = new ChangeSignal(this, name);
    }

    public Property(Lifetime lifetime, string name) : this(name) { }

    public Property(Lifetime lifetime, string name, T value) : this(name)
    {
      Value = value;
    }

    public bool HasValue { get; private set; }

    public ISignal<PropertyChangedEventArgs<T>> Change => myChange;

    public T Value
    {
      get => myValue;
      set
      {
        bool hadValue;
        T old;
        lock (myChange)
        {
          if (HasValue && EqualityComparer<T>.Default.Equals(myValue, value))
            return;
          hadValue = HasValue;
          old = myValue;
          myValue = value;
          HasValue = true;
        }
        myChange.Fire(new PropertyChangedEventArgs<T>(hadValue, old, true, value));
      }
    }

    private class ChangeSignal : Signal<PropertyChangedEventArgs<T>>
    {
      private readonly Property<T> myProperty;

      public ChangeSignal(Property<T> property, string name) : base(name + ".Change")
      {
        myProperty = property;
      }

      public override void Advise(Lifetime lifetime, Action<PropertyChangedEventArgs<T>> handler)
      {
        base.Advise(lifetime, handler);
        if (lifetime.IsAlive && myProperty.HasValue)
          handler(new PropertyChangedEventArgs<T>(false, default, true, myProperty.Value));
      }
    }
  }

  public static class SignalEx
  {
    public static void Advise_HasNew<T>(this ISignal<PropertyChangedEventArgs<T>> source, Lifetime lifetime, Action<PropertyChangedEventArgs<T>> handler)
    {
      source.Advise(lifetime, args =>
      {
        if (args.HasNew)
          handler(args);
      });
    }
  }
}
