using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Util;
using Mono.Debugging.Backend.Values;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.Values.Render;

namespace Mono.Debugging.Evaluation
{
  /// <summary>
  /// The objects the user made in the debugger, by name.
  /// </summary>
  public interface IUserObjects<TValue> where TValue : class
  {
    [CanBeNull] TValue GetUserObject(string name);
  }

  /// <summary>
  /// An object the user made, by its name: the value is the one stored, whatever the options.
  /// </summary>
  public class UserObjectReference<TValue> where TValue : class
  {
    private readonly TValue myValue;

    public UserObjectReference(string name, TValue value)
    {
      Name = name;
      myValue = value;
    }

    public string Name { get; }
    public TValue GetValue(IValueFetchOptions options) => myValue;
  }

  public static class UserObjectsEx
  {
    [CanBeNull]
    public static UserObjectReference<TValue> GetObject<TValue>(this IUserObjects<TValue> objects, string name) where TValue : class =>
      objects.GetUserObject(name) is { } value ? new UserObjectReference<TValue>(name, value) : null;
  }
}

namespace Mono.Debugging.Evaluation.RuntimeHandlesManager
{
  /// <summary>
  /// GC handles that keep objects of the debuggee alive while the debugger holds them; an id names at most one handle.
  /// </summary>
  public abstract class RuntimeHandlesManager<TValue> where TValue : class
  {
    protected RuntimeHandlesManager(ILogger logger)
    {
      Logger = logger;
    }

    protected ILogger Logger { get; }
    protected ISet<long> HandleAddresses { get; } = new HashSet<long>();
    protected IDictionary<string, long> IdToAddress { get; } = new Dictionary<string, long>();

    public bool TryAllocWithId(IStackFrame stackFrame, TValue value, [CanBeNull] string objectId = null) => TryAllocWithIdInternal(stackFrame, value, objectId);

    public bool TryReleaseById(IStackFrame stackFrame, string objectId)
    {
      if (!IdToAddress.Remove(objectId, out var address))
        return false;
      HandleAddresses.Remove(address);
      FreeGcHandle(stackFrame, address);
      return true;
    }

    protected abstract bool TryAllocWithIdInternal(IStackFrame stackFrame, TValue value, [CanBeNull] string objectId = null);
    protected abstract void FreeGcHandle(IStackFrame stackFrame, long address);
  }
}

namespace Mono.Debugging.Evaluation.TypeResolution
{
  /// <summary>
  /// Resolves the type names of an expression in an evaluation context.
  /// </summary>
  public interface IEvaluatorTypeResolver<TContext>
  {
  }
}

namespace Mono.Debugging.Evaluation.TreeVisitor
{
  /// <summary>
  /// The evaluator that walks an expression's syntax tree over the back end's values.
  /// </summary>
  public abstract class NRefactoryExpressionEvaluator<TContext, TType, TValue> where TValue : class
  {
    protected NRefactoryExpressionEvaluator(ILogger logger, IObjectValueAdaptor<TContext, TType, TValue> adapter, TypeResolution.IEvaluatorTypeResolver<TContext> typeResolver,
      IValueServicesFacade<TValue> facade, IImportedNamespacesProvider importedNamespacesProvider)
    {
      Logger = logger;
      Adapter = adapter;
      TypeResolver = typeResolver;
      Facade = facade;
      ImportedNamespacesProvider = importedNamespacesProvider;
    }

    protected ILogger Logger { get; }
    protected IObjectValueAdaptor<TContext, TType, TValue> Adapter { get; }
    protected TypeResolution.IEvaluatorTypeResolver<TContext> TypeResolver { get; }
    protected IValueServicesFacade<TValue> Facade { get; }
    protected IImportedNamespacesProvider ImportedNamespacesProvider { get; }
  }
}
