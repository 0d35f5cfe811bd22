// Stand-in for the IDE platform's lifetimes (JetBrains.Lifetimes)
using System;
using System.Collections.Generic;

namespace JetBrains.Lifetimes
{
  public class LifetimeDefinition : IDisposable
  {
    private readonly List<Action> myActions = new List<Action>();
    private readonly bool myEternal;

    public LifetimeDefinition() { }

    public LifetimeDefinition(Lifetime parent)
    {
      parent.OnTermination(Terminate);
    }

    private LifetimeDefinition(bool eternal)
    {
      myEternal = eternal;
    }

    internal static readonly LifetimeDefinition Eternal = new LifetimeDefinition(true);

    public Lifetime Lifetime => new Lifetime(this);

    public bool IsAlive { get; private set; } = true;

    private System.Threading.CancellationTokenSource myCancellation;

    internal System.Threading.CancellationToken ToCancellationToken()
    {
      if (myEternal)
        return System.Threading.CancellationToken.None;
      lock (myActions)
      {
        if (myCancellation == null)
        {
          myCancellation = new System.Threading.CancellationTokenSource();
          if (IsAlive)
            myActions.Add(myCancellation.Cancel);
          else
            myCancellation.Cancel();
        }
        return myCancellation.Token;
      }
    }

    public void OnTermination(Action action)
    {
      lock (myActions)
      {
        if (IsAlive)
        {
          myActions.Add(action);
          return;
        }
      }
      action();
    }

    public void Terminate()
    {
      if (myEternal)
        return;
      Action[] actions;
      lock (myActions)
      {
        if (!IsAlive)
          return;
        IsAlive = false;
        actions = myActions.ToArray();
        myActions.Clear();
      }
      for (var i = actions.Length - 1; i >= 0; i--)
        actions[i]();
    }

    public void Dispose() => Terminate();
  }

  public readonly struct Lifetime
  {
    private readonly LifetimeDefinition myDefinition;

    internal Lifetime(LifetimeDefinition definition)
    {
      myDefinition = definition;
    }

    private LifetimeDefinition Definition => myDefinition ?? LifetimeDefinition.Eternal;

    public static Lifetime Eternal => new Lifetime(LifetimeDefinition.Eternal);

    public bool IsAlive => Definition.IsAlive;

    public static implicit operator System.Threading.CancellationToken(Lifetime lifetime) => lifetime.Definition.ToCancellationToken();

    public bool IsNotAlive => !IsAlive;

    public void ThrowIfNotAlive()
    {
      // Throws a plain OperationCanceledException here; the library throws its own
      // LifetimeCanceledException, a subclass of it.
      if (IsNotAlive)
        throw new OperationCanceledException("The lifetime has ended");
    }

    public void OnTermination(Action action) => Definition.OnTermination(action);

    public void OnTermination(IDisposable disposable) => Definition.OnTermination(disposable.Dispose);

    public void AddAction(Action action) => Definition.OnTermination(action);

    public void AddBracket(Action opening, Action closing)
    {
      if (!IsAlive)
        return;
      opening();
      Definition.OnTermination(closing);
    }

    public void Bracket(Action opening, Action closing) => AddBracket(opening, closing);

    /// <summary>
    /// Opens a resource and closes it when the lifetime ends; nothing is opened, and the default is returned, once it has ended.
    /// </summary>
    public T Bracket<T>(Func<T> opening, Action<T> closing)
    {
      if (!IsAlive)
        return default;
      var resource = opening();
      Definition.OnTermination(() => closing(resource));
      return resource;
    }

    /// <summary>
    /// Whether the lifetime is alive as the cookie is taken.
    /// </summary>
    public ExecuteIfAliveCookie UsingExecuteIfAlive() => new ExecuteIfAliveCookie(IsAlive);

    public LifetimeDefinition CreateNested() => new LifetimeDefinition(this);

    public static LifetimeDefinition Define(Lifetime parent) => new LifetimeDefinition(parent);

    public static LifetimeDefinition Define() => new LifetimeDefinition();

    public T AddDispose<T>(T disposable) where T : IDisposable
    {
      OnTermination(disposable.Dispose);
      return disposable;
    }

    public static T Using<T>(Func<Lifetime, T> action)
    {
      using (var definition = new LifetimeDefinition())
        return action(definition.Lifetime);
    }
  }
}

namespace JetBrains.Lifetimes
{
  public readonly struct ExecuteIfAliveCookie : IDisposable
  {
    internal ExecuteIfAliveCookie(bool succeed) => Succeed = succeed;

    public bool Succeed { get; }

    /// <summary>
    /// Holds nothing back here, so the lifetime can end while a cookie is open; in the library,
    /// termination waits until each such cookie is disposed.
    /// </summary>
    public void Dispose()
    {
    }
  }

  /// <summary>
  /// A lifetime nested in another that ends when it is disposed.
  /// </summary>
  public class TransientLifetime : IDisposable
  {
    private readonly LifetimeDefinition myDefinition;

    public TransientLifetime(Lifetime parent)
    {
      myDefinition = parent.CreateNested();
    }

    public Lifetime Lifetime => myDefinition.Lifetime;

    public static implicit operator Lifetime(TransientLifetime lifetime) => lifetime.Lifetime;

    public void Dispose() => myDefinition.Terminate();
  }
}
