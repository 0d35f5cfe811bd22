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
  /// <summary>
  /// The answer of a call: a result, an error, or a task that gives one later.
  /// </summary>
  public class RdTask<T>
  {
    private RdTask(System.Threading.Tasks.Task<T> task)
    {
      Task = task;
    }

    public System.Threading.Tasks.Task<T> Task { get; }

    public T Result => Task.Result;

    public static RdTask<T> Successful(T result) => new RdTask<T>(System.Threading.Tasks.Task.FromResult(result));

    public static RdTask<T> Faulted(Exception error) => new RdTask<T>(System.Threading.Tasks.Task.FromException<T>(error));

    public static RdTask<T> From(System.Threading.Tasks.Task<T> task) => new RdTask<T>(task);
  }

  public static class RdTaskEx
  {
    public static RdTask<T> ToRdTask<T>(this System.Threading.Tasks.Task<T> task) => RdTask<T>.From(task);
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

    public void Set(Func<TRequest, TResponse> handler) => myHandler = (_, request) => RdTask<TResponse>.Successful(handler(request));

    public RdTask<TResponse> Start(TRequest request)
    {
      if (myHandler == null)
        throw new InvalidOperationException("No handler is set for the call");
      using (var lifetime = new LifetimeDefinition())
        return myHandler(lifetime.Lifetime, request);
    }
  }
}
