// Stand-in for the protocol between the IDE's front end and back end: signals, properties and calls that fire their subscribers (JetBrains.Rd.*, JetBrains.Core)
using System;
using System.Collections.Generic;
using JetBrains.Lifetimes;

namespace JetBrains.Core
{
  public struct Unit
  {
    public static readonly Unit Instance = default;
  }
}

namespace JetBrains.Rd.Tasks
{
  public class RdTask<T>
  {
    private RdTask(T result)
    {
      Result = result;
    }

    public T Result { get; }

    public static RdTask<T> Successful(T result) => new RdTask<T>(result);
  }
}

namespace JetBrains.Rd.Base
{
  using JetBrains.Rd.Tasks;

  public class RdSignal<T>
  {
    private readonly List<Action<T>> myHandlers = new List<Action<T>>();

    public void Advise(Lifetime lifetime, Action<T> handler)
    {
      lifetime.AddBracket(() => myHandlers.Add(handler), () => myHandlers.Remove(handler));
    }

    public void Fire(T value)
    {
      foreach (var handler in myHandlers.ToArray())
        handler(value);
    }
  }

  /// <summary>
  /// A value both sides see; advising gives the current value at once, then each change.
  /// </summary>
  public class RdProperty<T>
  {
    private readonly RdSignal<T> myChange = new RdSignal<T>();
    private T myValue;

    public RdProperty()
    {
    }

    public RdProperty(T value)
    {
      myValue = value;
      HasValue = true;
    }

    public bool HasValue { get; private set; }

    public T Value
    {
      get => myValue;
      set
      {
        if (HasValue && EqualityComparer<T>.Default.Equals(myValue, value))
          return;
        myValue = value;
        HasValue = true;
        myChange.Fire(value);
      }
    }

    public void Advise(Lifetime lifetime, Action<T> handler)
    {
      myChange.Advise(lifetime, handler);
      if (HasValue && lifetime.IsAlive)
        handler(myValue);
    }

    /// <summary>
    /// Calls the handler for each value with a lifetime that ends when the value changes.
    /// </summary>
    public void View(Lifetime lifetime, Action<Lifetime, T> handler)
    {
      LifetimeDefinition current = null;
      lifetime.OnTermination(() => current?.Terminate());
      Advise(lifetime, value =>
      {
        current?.Terminate();
        current = lifetime.CreateNested();
        handler(current.Lifetime, value);
      });
    }
  }

  /// <summary>
  /// A request one side sends and the other answers with the handler it set.
  /// </summary>
  public class RdCall<TRequest, TResponse>
  {
    private Func<Lifetime, TRequest, RdTask<TResponse>> myHandler;

    public void Set(Func<Lifetime, TRequest, RdTask<TResponse>> handler) => myHandler = handler;

    public RdTask<TResponse> Start(TRequest request)
    {
      if (myHandler == null)
        throw new InvalidOperationException("No handler is set for the call");
      using (var lifetime = new LifetimeDefinition())
        return myHandler(lifetime.Lifetime, request);
    }
  }
}
