/*
 * Registers, for the Cor debugger type, a runtime handle manager over ICorDebugValue whose handle
 * operations do nothing: allocation with an id always reports failure and freeing a GC handle has
 * no effect.
 */
using JetBrains.Debugger.CorApi;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.UI.Interop;
using JetBrains.Util;
using Mono.Debugging.Autofac;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Evaluation.RuntimeHandlesManager;
using Mono.Debugging.Win32.CallStacks;

namespace Mono.Debugging.Win32.Evaluation.NewGen
{
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class CorRuntimeHandlesManager : RuntimeHandlesManager<ICorDebugValue>
  {
    public CorRuntimeHandlesManager(ILogger logger)
      : base(logger)
    {
    }

    protected override bool TryAllocWithIdInternal(IStackFrame stackFrame, ICorDebugValue value, string? id = null)
    {
      // Returning false reports that no handle was allocated for the value, whatever id is given.
      return false;
    }

    protected override void FreeGcHandle(IStackFrame stackFrame, long handleAddress)
    {
    }
  }
}
