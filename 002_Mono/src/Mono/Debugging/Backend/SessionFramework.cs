using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Lifetimes;
using JetBrains.Util;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.DebuggerOptions;

namespace Mono.Debugging.Backend.CallStacks
{
  /// <summary>
  /// A frame as the session holds it: the back end's frame, and the evaluation context it makes.
  /// </summary>
  public interface IStackFrameInternal : IStackFrame
  {
    object CreateEvaluationContext(IEvaluationOptions options);
    IFramePhysicalAdapter PhysicalAdapter { get; }
  }
}

namespace Mono.Debugging.Client.MemoryView
{
  public class ManagedHeapTypeInfo
  {
    public ManagedHeapTypeInfo(string typeName, long count, long size)
    {
      TypeName = typeName;
      Count = count;
      Size = size;
    }

    public string TypeName { get; }
    public long Count { get; }
    public long Size { get; }
  }

  /// <summary>
  /// The objects on the debuggee's heap, by type; a runtime that cannot list them says it is not supported.
  /// </summary>
  public interface IHeapView { }
}

namespace Mono.Debugging.Client.HotReload
{
  /// <summary>
  /// The method a program starts in: its type, name and parameter types.
  /// </summary>
  public record EntryPoint(string Type, string MethodName, string[] Parameters)
  {
    public override string ToString() => $"{Type}.{MethodName}({string.Join(", ", Parameters)})";
  }

  /// <summary>
  /// Hot reload of a started program: a breakpoint at its entry point loads the hot reload assemblies into the debuggee, and the back end
  /// starts the agent there.
  /// </summary>
  public abstract class HotReloadManagerBase<TContext, TType, TValue> where TValue : class
  {
    private readonly IDebuggingHelper<TValue> myDebuggingHelper;

    protected HotReloadManagerBase(Lifetime lifetime, ILogger logger, IDebuggerSession session, object runtimeEventsManager, IDebuggingHelper<TValue> debuggingHelper)
    {
      Logger = logger;
      myDebuggingHelper = debuggingHelper;
    }

    protected ILogger Logger { get; }

    /// <summary>
    /// Stops the program at its entry point to load the hot reload assemblies there.
    /// </summary>
    public void Start([NotNull] EntryPoint entryPoint, [NotNull] Func<TContext, IStackFrame> frameOf) => SetEntryPoint(entryPoint, context =>
    {
      foreach (var assembly in GetAssembliesToLoad())
      {
        Logger.Info($"Loading {assembly} for hot reload");
        myDebuggingHelper.LoadAssemblyFromLocation(frameOf(context), assembly);
      }
      return true;
    });

    protected abstract void SetEntryPoint(EntryPoint entryPoint, Func<TContext, bool> onBreakpoint);
    protected abstract IEnumerable<string> GetAssembliesToLoad();
  }
}
