/*
 * Support for values in evaluation. A cache re-fetches a reference's value once the value is no
 * longer valid. Synthetic variables that expressions declare, together with the last evaluation
 * result, are kept by name for later evaluations. The base evaluation context holds the options
 * that CopyFrom carries over.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Metadata.Reader.API;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.Values.ValueReferences;
using Mono.Debugging.Backend.Values.ValueRoles;
using Mono.Debugging.Client;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.DebuggerOptions;
using Mono.Debugging.Client.Values.Render;
using Mono.Debugging.Evaluation;

namespace Mono.Debugging.Backend.Values.ValueReferences
{
  /// <summary>
  /// A reference that keeps the value it read until it is reset or the value is no longer valid.
  /// </summary>
  public interface ICachedValueReference<TValue> : IValueReference<TValue> where TValue : class
  {
    TValue GetValueNoCache(IValueFetchOptions options);
    void ResetCache();
  }

  public class CachedValue<TValue, TOptions> where TValue : class
  {
    private readonly Func<TOptions, TValue> myFetch;
    private readonly Func<TValue, bool> myIsValid;
    private TValue myValue;

    public CachedValue(Func<TOptions, TValue> fetch, Func<TValue, bool> isValid)
    {
      myFetch = fetch;
      myIsValid = isValid;
    }

    public TValue Get(TOptions options)
    {
      var value = myValue;
      // The cached value is reused only while isValid accepts it. A null value always leads to a
      // new fetch.
      if (value != null && myIsValid(value))
        return value;
      // The fetched value replaces the cached one, even when it is null.
      return myValue = myFetch(options);
    }

    /// <summary>
    /// The next Get fetches again, whatever the state of the old value.
    /// </summary>
    public void Reset() => myValue = null;
  }

  public static class CachedValueReferenceEx
  {
    public static CachedValue<TValue, IValueFetchOptions> CreateCache<TValue>(this ICachedValueReference<TValue> reference, Func<TValue, bool> isValid)
      where TValue : class =>
      new CachedValue<TValue, IValueFetchOptions>(reference.GetValueNoCache, isValid);
  }
}

namespace Mono.Debugging.Backend.SyntheticVariable
{
  /// <summary>
  /// The variables that evaluated expressions declare, and their results, kept for the following evaluations.
  /// </summary>
  [DebuggerSessionComponent]
  public class SyntheticVariableManager<TValue> where TValue : class
  {
    /// <summary>
    /// The name under which AddEvaluationResult stores each non-null result.
    /// </summary>
    public const string EvaluationResultName = "$result";

    private readonly IValueRoleFactory<TValue> myRoleFactory;
    private readonly Dictionary<string, SyntheticVariable<TValue>> myVariables = new Dictionary<string, SyntheticVariable<TValue>>();

    public SyntheticVariableManager(IValueRoleFactory<TValue> roleFactory)
    {
      myRoleFactory = roleFactory;
    }

    /// <summary>
    /// A variable already declared under the same name is replaced, together with its frame.
    /// </summary>
    public void Add(TValue value, IMetadataType type, string name, IStackFrame frame) =>
      myVariables[name] = new SyntheticVariable<TValue>(name, type, value, frame, myRoleFactory);

    public void Update(string name, TValue value, IMetadataType type, IValueFetchOptions options)
    {
      if (!myVariables.TryGetValue(name, out var variable))
        throw new EvaluatorException($"The variable {name} is not declared");
      // An update replaces the value and type but keeps the frame where the variable was first
      // declared.
      myVariables[name] = new SyntheticVariable<TValue>(name, type, value, variable.OriginatingFrame, myRoleFactory);
    }

    public bool TryGet(string name, out SyntheticVariable<TValue> variable) => myVariables.TryGetValue(name, out variable);

    public void AddEvaluationResult(IMetadataType type, [CanBeNull] TValue value, IStackFrame frame)
    {
      // A null result is not stored, so "$result" keeps the last non-null one.
      if (value != null)
        Add(value, type, EvaluationResultName, frame);
    }
  }

  public class SyntheticVariable<TValue> : IValueReference<TValue> where TValue : class
  {
    private readonly TValue myValue;

    public SyntheticVariable(string name, IMetadataType metadataType, TValue value, IStackFrame frame, IValueRoleFactory<TValue> roleFactory)
    {
      DefaultName = name;
      MetadataType = metadataType;
      myValue = value;
      OriginatingFrame = frame;
      RoleFactory = roleFactory;
    }

    public string DefaultName { get; }
    public IMetadataType MetadataType { get; }
    public IStackFrame OriginatingFrame { get; }
    public IValueRoleFactory<TValue> RoleFactory { get; }
    /// <summary>
    /// A synthetic variable always reports a value, the one it was created with.
    /// </summary>
    public bool HasValue() => true;
    public TValue GetValue(IValueFetchOptions options) => myValue;
    public IValueRole GetPrimaryRole(IValueFetchOptions options) => RoleFactory.GetPrimaryRole(this, options);
  }
}

namespace Mono.Debugging.Evaluation
{
  /// <summary>
  /// The state an evaluation runs in: its frame, its options and the session.
  /// </summary>
  public abstract class EvaluationContext
  {
    protected EvaluationContext(IEvaluationOptions options, bool caseSensitive, IDebuggerSession session)
    {
      Options = options;
    }

    public IEvaluationOptions Options { get; private set; }
    public abstract IStackFrame StackFrame { get; }

    /// <summary>
    /// Only the options are carried over from the other context.
    /// </summary>
    public virtual void CopyFrom(EvaluationContext ctx)
    {
      Options = ctx.Options;
    }
  }
}
