// Stand-in for the IDE platform's data flow signals, sources and properties (JetBrains.DataFlow, JetBrains.Collections.Viewable.ISource)
using System;
using System.Collections.Generic;
using JetBrains.Lifetimes;

namespace JetBrains.Collections.Viewable
{
  /// <summary>
  /// What can be advised for its values.
  /// </summary>
  public interface ISource<out T>
  {
    void Advise(Lifetime lifetime, Action<T> handler);
  }
}

namespace JetBrains.DataFlow
{
  public interface ISignal<T> : JetBrains.Collections.Viewable.ISource<T>
  {
    new void Advise(Lifetime lifetime, Action<T> handler);
    void Fire(T value);
  }

  public class Signal<T> : ISignal<T>
  {
    private readonly List<Action<T>> myHandlers = new List<Action<T>>();

    public Signal()
    {
    }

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
    /// <summary>
    /// Calls the handler on each value until it returns true or the lifetime ends.
    /// </summary>
    public static void AdviseUntil<T>(this ISignal<T> signal, Lifetime lifetime, Func<T, bool> handler)
    {
      var definition = lifetime.CreateNested();
      signal.Advise(definition.Lifetime, value =>
      {
        if (handler(value))
          definition.Terminate();
      });
    }

    public static void Fire(this ISignal<JetBrains.Core.Unit> signal) => signal.Fire(JetBrains.Core.Unit.Instance);

    public static void Advise_HasNew<T>(this ISignal<PropertyChangedEventArgs<T>> source, Lifetime lifetime, Action handler) =>
      source.Advise_HasNew(lifetime, _ => handler());

    public static void Advise<T>(this ISignal<T> source, Lifetime lifetime, Action handler) => source.Advise(lifetime, _ => handler());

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

namespace JetBrains.DataFlow
{
  public interface ISimpleSignal
  {
    void Advise(Lifetime lifetime, Action handler);
    void Fire();
  }

  public class SimpleSignal : ISimpleSignal
  {
    private readonly Signal<bool> mySignal;

    public SimpleSignal(Lifetime lifetime, string name)
    {
      mySignal = new Signal<bool>(lifetime, name);
    }

    public void Advise(Lifetime lifetime, Action handler) => mySignal.Advise(lifetime, _ => handler());

    public void Fire() => mySignal.Fire(true);
  }

  /// <summary>
  /// A property that never has a value.
  /// </summary>
  public class NullProperty<T> : IProperty<T>
  {
    public static readonly NullProperty<T> Instance = new NullProperty<T>();

    public T Value
    {
      get => default;
      set { }
    }

    public ISignal<PropertyChangedEventArgs<T>> Change { get; } = new Signal<PropertyChangedEventArgs<T>>("NullProperty.Change");
  }

  public static class PropertyEx
  {
    public static void SetValue<T>(this IProperty<T> property, T value) => property.Value = value;

    /// <summary>
    /// Sets the value for as long as the lifetime lasts; it becomes the default when the lifetime ends.
    /// </summary>
    public static void SetValue<T>(this IProperty<T> property, Lifetime lifetime, T value) =>
      lifetime.AddBracket(() => property.Value = value, () => property.Value = default);

    /// <summary>
    /// Calls the handler with the current value and each new one, with a lifetime that ends when the value changes.
    /// </summary>
    public static void ForEachValue<T>(this IProperty<T> property, Lifetime lifetime, Action<Lifetime, T> handler)
    {
      LifetimeDefinition current = null;
      lifetime.OnTermination(() => current?.Terminate());
      handler((current = lifetime.CreateNested()).Lifetime, property.Value);
      property.Change.Advise_NoAcknowledgement(lifetime, () =>
      {
        current.Terminate();
        handler((current = lifetime.CreateNested()).Lifetime, property.Value);
      });
    }

    public static void ForEachValue_NotNull<T>(this IProperty<T> property, Lifetime lifetime, Action<Lifetime, T> handler) where T : class =>
      property.ForEachValue(lifetime, (valueLifetime, value) =>
      {
        if (value != null)
          handler(valueLifetime, value);
      });

    public static void WhenNotNull<T>(this IProperty<T> property, Lifetime lifetime, Action<Lifetime, T> handler) where T : class => property.ForEachValue_NotNull(lifetime, handler);

    /// <summary>
    /// The target takes the source's value when the grouping event goes off after the source's changes.
    /// </summary>
    public static void FlowIntoViaGroupingEvent<T>(this IProperty<T> source, Lifetime lifetime, IProperty<T> target, JetBrains.Threading.GroupingEvent groupingEvent)
    {
      source.Change.Advise_NoAcknowledgement(lifetime, groupingEvent.FireIncoming);
      groupingEvent.Outgoing.Advise(lifetime, () => target.Value = source.Value);
    }

    public static void FlowInto<T>(this IProperty<T> source, Lifetime lifetime, IProperty<T> target) =>
      source.Change.Advise_HasNew(lifetime, args => target.Value = args.New);

    /// <summary>
    /// Calls the handler on each later change, not for the value the signal has now.
    /// </summary>
    public static void Advise_NoAcknowledgement<T>(this ISignal<PropertyChangedEventArgs<T>> signal, Lifetime lifetime, Action handler)
    {
      var acknowledged = false;
      signal.Advise(lifetime, _ =>
      {
        if (acknowledged)
          handler();
      });
      acknowledged = true;
    }
  }

  public static class PropertyBinding
  {
    /// <summary>
    /// Keeps the two properties equal through the conversions, starting from the source's value.
    /// </summary>
    public static void CreateBidirectional<TSource, TTarget>(Lifetime lifetime, IProperty<TSource> source, IProperty<TTarget> target,
      Func<TSource, TTarget> toTarget, Func<TTarget, TSource> toSource)
    {
      var updating = false;
      void Guarded(Action action)
      {
        if (updating)
          return;
        updating = true;
        try { action(); }
        finally { updating = false; }
      }
      source.Change.Advise(lifetime, args => Guarded(() => target.Value = toTarget(args.New)));
      target.Change.Advise_NoAcknowledgement(lifetime, () => Guarded(() => source.Value = toSource(target.Value)));
    }
  }
}

namespace JetBrains.DataFlow.StandardPreconditions
{
  /// <summary>
  /// Names the owner that fires a signal it exposes.
  /// </summary>
  public class ReadonlyToken
  {
    public ReadonlyToken(string name)
    {
      Name = name;
    }

    public string Name { get; }
  }

  public static class ReadonlyEx
  {
    /// <summary>
    /// Returns the same signal and ignores the lifetime and token, so anyone can still fire it; the
    /// platform's version returns a signal that only the token's owner may fire.
    /// </summary>
    public static ISimpleSignal EnsureReadonly(this ISimpleSignal signal, Lifetime lifetime, ReadonlyToken token) => signal;

    public static ISignal<T> EnsureReadonly<T>(this ISignal<T> signal, Lifetime lifetime, ReadonlyToken token) => signal;

    public static void Fire<T>(this ISignal<T> signal, T value, ReadonlyToken token) => signal.Fire(value);

    /// <summary>
    /// The value and token are ignored and a plain Fire happens; the platform's version checks the
    /// token before firing.
    /// </summary>
    public static void Fire(this ISimpleSignal signal, bool value, ReadonlyToken token) => signal.Fire();
  }
}
