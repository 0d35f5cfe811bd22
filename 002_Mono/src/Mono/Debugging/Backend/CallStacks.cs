using System;
using System.Collections.Generic;
using System.Linq;
using Debugger.Common.ManagedSymbols;
using JetBrains.Annotations;
using JetBrains.Util;
using MetadataLite.API;
using Mono.Debugging.Backend.Values;
using Mono.Debugging.Backend.Values.ValueReferences;
using Mono.Debugging.Client;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.DebuggerOptions;
using Mono.Debugging.Client.Threads;
using Mono.Debugging.Client.Values;
using Mono.Debugging.Client.Values.Render;

namespace Mono.Debugging.Client.Threads
{
  /// <summary>
  /// A thread of the paused debuggee.
  /// </summary>
  public interface IThread
  {
  }

  public interface IThread<out TThread> : IThread
  {
    TThread Thread { get; }
  }
}

namespace Mono.Debugging.Client.CallStacks
{
  /// <summary>
  /// The frames of one thread, top first.
  /// </summary>
  public interface ICallStack
  {
    IThread Thread { get; }
  }

  /// <summary>
  /// A thread's frames as the back end walked them.
  /// </summary>
  public class CallStack : ICallStack
  {
    public CallStack(IThread thread)
    {
      Thread = thread;
    }

    public IThread Thread { get; }
  }

  public enum StackFrameOrigin
  {
    User,
    External
  }

  public enum StackFrameKind
  {
    Unknown,
    Managed,
    Other
  }

  /// <summary>
  /// Where a frame stands in the source: the method's name and the span of its current statement.
  /// </summary>
  public class SourceLocation
  {
    public SourceLocation(string methodName, [CanBeNull] IManagedSymbolUrl fileName, int line, int column, int endLine, int endColumn, [CanBeNull] byte[] fileHash = null)
    {
      FileName = fileName;
      Line = line;
      Column = column;
    }

    [CanBeNull] public IManagedSymbolUrl FileName { get; }
    public int Line { get; }
    public int Column { get; }
  }

  public interface IStackFrameProperties
  {
    StackFrameOrigin Origin { get; }
    SourceLocation SourceLocation { get; }
    uint Offset { get; }
    string Language { get; }
    bool IsHidden { get; }
    string ModuleName { get; }
    string Name { get; }
    string TypeSignature { get; }
    string TypeNamespace { get; }
    StackFrameKind Kind { get; }
    bool IsInsideAsyncFunctionMain { get; }
    bool IsInsideAsyncFunctionMoveNext { get; }
  }

  /// <summary>
  /// What the debugger shows of a frame.
  /// </summary>
  public class StackFrameProperties : IStackFrameProperties
  {
    public StackFrameProperties(StackFrameOrigin origin, SourceLocation location, uint offset, string language, bool subOffsetAvailable,
      bool isExternalCode, bool isUserUnhandledExceptionHandler, bool hasDebuggingInformation, string moduleName, string name,
      string typeSignature, string typeNamespace, StackFrameKind kind, bool isHidden, uint functionToken)
    {
      Origin = origin;
      SourceLocation = location;
      Offset = offset;
      Language = language;
      ModuleName = moduleName;
      Name = name;
      TypeSignature = typeSignature;
      TypeNamespace = typeNamespace;
      Kind = kind;
      IsHidden = isHidden;
    }

    public StackFrameOrigin Origin { get; }
    public SourceLocation SourceLocation { get; }
    public uint Offset { get; }
    public string Language { get; }
    public string ModuleName { get; }
    public string Name { get; }
    public string TypeSignature { get; }
    public string TypeNamespace { get; }
    public StackFrameKind Kind { get; }
    public bool IsHidden { get; }
    public bool IsInsideAsyncFunctionMain { get; set; }
    public bool IsInsideAsyncFunctionMoveNext { get; set; }
    [CanBeNull] public IValuePresentation ExtraPresentation { get; set; }
  }

  public class FramePropertiesCalculationOptions
  {
    public static readonly FramePropertiesCalculationOptions Default = new FramePropertiesCalculationOptions();

    public bool CanGetDebugInfoFromHost { get; init; }
    public bool ForGetExternalReader { get; init; }
  }
}

namespace Mono.Debugging.Backend.CallStacks
{
  /// <summary>
  /// A frame over the back end's own frame object.
  /// </summary>
  public interface IStackFrame<out TFrame> : IStackFrame
  {
    TFrame Frame { get; }
    [CanBeNull] IStackFrame<TFrame> CallerFrame { get; }
    int Index { get; }
    FramePropertiesCalculationOptions FrameCalculationOptions { get; }
  }

  /// <summary>
  /// The place of a frame in the debuggee: its method, types, and the references to its arguments, locals and this.
  /// </summary>
  public interface IFramePhysicalAdapter
  {
    [CanBeNull] IMetadataMethodLite Method { get; }
    [CanBeNull] global::TypeSystem.IReifiedType ContainingType { get; }
    IReadOnlyList<global::TypeSystem.IReifiedType> TypeGenericArguments { get; }
    IReadOnlyList<global::TypeSystem.IReifiedType> MethodGenericArguments { get; }
    IEnumerable<IValueReference> GetArguments();
    IEnumerable<IValueReference> GetLocalVariables();
    [CanBeNull] IValueReference GetThis();
  }

  public interface IFramePhysicalAdapter<TValue> : IFramePhysicalAdapter
  {
    new IEnumerable<IValueReference<TValue>> GetArguments();
    new IEnumerable<IValueReference<TValue>> GetLocalVariables();
    [CanBeNull] new IValueReference<TValue> GetThis();
  }

  public interface IFramePhysicalAdapterFactory<in TFrame>
  {
    IFramePhysicalAdapter CreateAdapter(IStackFrame<TFrame> frame);
  }

  /// <summary>
  /// Makes the evaluation context of the frames it applies to.
  /// </summary>
  public interface IFrameValuesProvider<in TFrame>
  {
    bool IsApplicable(IStackFrame<TFrame> frame);
    object CreateEvaluationContext(IStackFrame<TFrame> frame, IEvaluationOptions options);
  }

  public abstract class GenericFrameValuesProvider<TFrame, TContext, TValue> : IFrameValuesProvider<TFrame> where TFrame : class
  {
    protected GenericFrameValuesProvider(ILogger logger)
    {
      Logger = logger;
    }

    protected ILogger Logger { get; }

    public virtual bool IsApplicable(IStackFrame<TFrame> frame) => frame is not Async.AsyncStackFrame<TFrame>;

    protected abstract TContext CreateEvaluationContextGeneric(IStackFrame<TFrame> frame, IEvaluationOptions options);

    public object CreateEvaluationContext(IStackFrame<TFrame> frame, IEvaluationOptions options) => CreateEvaluationContextGeneric(frame, options);
  }

  /// <summary>
  /// Values of frames that have no IL of their own; the frames that no other provider takes.
  /// </summary>
  public abstract class NativeFrameValuesProvider<TFrame, TContext, TValue> : GenericFrameValuesProvider<TFrame, TContext, TValue> where TFrame : class
  {
    protected NativeFrameValuesProvider(ILogger logger) : base(logger)
    {
    }
  }

  /// <summary>
  /// A frame of the debuggee as the session holds it: its thread's stack, its place in it, and the providers that
  /// make its properties, its evaluation context and its physical adapter.
  /// </summary>
  public class StackFrame<TFrame> : IStackFrameInternal, IStackFrame<TFrame> where TFrame : class
  {
    private readonly IReadOnlyList<IFrameValuesProvider<TFrame>> myValuesProviders;
    private readonly IFramePhysicalAdapterFactory<TFrame> myAdapterFactory;
    private IFramePhysicalAdapter myPhysicalAdapter;

    protected StackFrame(TFrame frame)
    {
      Frame = frame;
    }

    public StackFrame(TFrame frame, int index, ICallStack callStack, IDebuggerSession session, [CanBeNull] IStackFrame<TFrame> callerFrame,
      IEnumerable<IFrameValuesProvider<TFrame>> valuesProviders, IFramePhysicalAdapterFactory<TFrame> adapterFactory,
      FramePropertiesCalculationOptions options = null)
    {
      Frame = frame;
      Index = index;
      CallStack = callStack;
      DebuggerSession = session;
      CallerFrame = callerFrame;
      myValuesProviders = valuesProviders.ToList();
      myAdapterFactory = adapterFactory;
      FrameCalculationOptions = options ?? FramePropertiesCalculationOptions.Default;
    }

    public TFrame Frame { get; }
    public int Index { get; }
    public ICallStack CallStack { get; }
    public IDebuggerSession DebuggerSession { get; }
    public IStackFrame<TFrame> CallerFrame { get; }
    public FramePropertiesCalculationOptions FrameCalculationOptions { get; }
    public IDebuggerHierarchyObject Parent => null;
    public IFramePhysicalAdapter PhysicalAdapter => myPhysicalAdapter ??= myAdapterFactory.CreateAdapter(this);

    /// <summary>
    /// The context of the first provider that takes this frame; the last registered wins over the general ones.
    /// </summary>
    public virtual object CreateEvaluationContext(IEvaluationOptions options)
    {
      var provider = myValuesProviders.FirstOrDefault(p => !IsNative(p) && p.IsApplicable(this))
                     ?? myValuesProviders.FirstOrDefault(IsNative)
                     ?? throw new InvalidOperationException($"No values provider for frame {this}");
      return provider.CreateEvaluationContext(this, options);
    }

    private static bool IsNative(IFrameValuesProvider<TFrame> provider)
    {
      for (var type = provider.GetType(); type != null; type = type.BaseType)
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(NativeFrameValuesProvider<,,>))
          return true;
      return false;
    }

    public override string ToString() => Frame.ToString();
  }

  public static class StackFrameInternalEx
  {
    public static IStackFrameInternal ToInternal(this IStackFrame frame) => (IStackFrameInternal) frame;
  }

  /// <summary>
  /// Gives the properties and source range of the frames it applies to.
  /// </summary>
  public interface IStackFramePropertiesProvider<TFrame>
  {
  }

  public static class FrameValuesUtil
  {
    /// <summary>
    /// The prioritized members of the frame's this, as one presentation; none when there is no this or none is prioritized.
    /// </summary>
    [CanBeNull]
    public static IValuePresentation GetFrameExtraPresentation<TValue>(IStackFrameInternal frame, IPrioritizedMembersManager prioritizedMembersManager,
      IValueServicesFacade<TValue> valueServices) where TValue : class
    {
      if (frame.PhysicalAdapter.GetThis() is not IValueReference<TValue> thisReference)
        return null;
      var role = thisReference.GetPrimaryRole(frame.DebuggerSession.EvaluationOptions);
      if (prioritizedMembersManager.GetMembersForType(role.Type).Count == 0)
        return null;
      return thisReference.ToValue(valueServices).GetValuePresentation(PresentationOptions.Default);
    }
  }
}
