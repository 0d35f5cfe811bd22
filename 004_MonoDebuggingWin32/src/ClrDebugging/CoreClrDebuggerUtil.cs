using System;
using System.Diagnostics;
using System.Threading;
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
    /// made for it to the callback; a failure is thrown to the caller itself.
    /// </summary>
    public static Task AttachDebuggerToProcess(DbgShimInterop dbgShim, uint processId, TimeSpan timeout, Action<CoreClrDebugger> callback)
    {
      var waiting = Stopwatch.StartNew();
      string[] runtimes;
      while (dbgShim.EnumerateCLRs(processId, out runtimes) != 0 || runtimes.Length == 0)
      {
        if (waiting.Elapsed >= timeout)
          throw new DebuggerStartupException($"The runtime of process {processId} was not loaded within {timeout.TotalSeconds} s");
        Thread.Sleep(50);
      }

      var result = dbgShim.CreateDebuggingInterface(processId, runtimes[0], out var corDebug);
      if (result != 0)
        throw new DebuggerStartupException($"Failed to create the debugger for the runtime {runtimes[0]} of process {processId}: HRESULT 0x{result:X8}");
      callback(new CoreClrDebugger(corDebug));
      return Task.CompletedTask;
    }
  }
}
