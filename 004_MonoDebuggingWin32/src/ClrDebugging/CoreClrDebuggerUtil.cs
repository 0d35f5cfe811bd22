using System;
using System.Threading.Tasks;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Debugger.CorApi.Pinvoke;
using Mono.Debugging.Client;

namespace Mono.Debugging.Win32.CorDebugThreadTools
{
  /// <summary>
  /// The debugger object that the shim made for a runtime of a process.
  /// </summary>
  public class CoreClrDebugger
  {
    public CoreClrDebugger(ICorDebug corDebug)
    {
      ICorDebug = corDebug;
    }

    public ICorDebug ICorDebug { get; }
  }

  public static class CoreClrDebuggerUtil
  {
    /// <summary>
    /// Waits, up to the timeout, for the process's runtime to be started, then hands the debugger object the shim
    /// made for it to the callback.
    /// </summary>
    public static Task AttachDebuggerToProcess(DbgShimInterop dbgShim, uint processId, TimeSpan timeout, Action<CoreClrDebugger> callback) =>
      throw new NotImplementedException();
  }
}
