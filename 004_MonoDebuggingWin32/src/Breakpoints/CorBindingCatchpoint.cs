/*
 * Binds an exception catchpoint rather than a code location: there is no runtime breakpoint
 * object, and the only state is an enabled flag guarded by a lock. The flag reads as false and
 * ignores writes once the catchpoint's lifetime has terminated, and the termination callback also
 * clears it. Two bindings match when exception name, subclass and just-my-code settings agree, and
 * no module ever matches.
 */
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Lifetimes;
using JetBrains.PlatformUtil;
using Mono.Debugging.Client;
using Mono.Debugging.Client.Breakpoints;

namespace Mono.Debugging.Win32.Breakpoints
{
  public class CorBindingCatchpoint : IBindingBreakEvent<ICorDebugModule>
  {
    /// <summary>
    /// Null because no runtime breakpoint object backs a catchpoint.
    /// </summary>
    public IDebuggerBreakEvent DebuggerBreakEvent => null;

    public bool Enabled
    {
      get
      {
        // The cookie fails after termination, so the getter returns false even if the flag was
        // left set.
        using (var cookie = myCatchpoint.Lifetime.UsingExecuteIfAlive())
        {
          lock (myLock)
          {
            return cookie.Succeed && myIsEnabled;
          }
        }
      }
      set
      {
        using (var cookie = myCatchpoint.Lifetime.UsingExecuteIfAlive())
        {
          if (!cookie.Succeed)
            return;
          lock (myLock)
          {
            myIsEnabled = value;
          }
        }
      }
    }

    private readonly object myLock = new object();

    private bool myIsEnabled;
    private readonly Catchpoint myCatchpoint;

    public CorBindingCatchpoint([NotNull] Catchpoint catchpoint)
    {
      myCatchpoint = catchpoint;
      myCatchpoint.Lifetime.OnTermination(() =>
      {
        lock (myLock)
        {
          myIsEnabled = false;
        }
      });
    }

    public bool IsInternalBreakEvent => true;

    public bool Equals(IBindingBreakEvent<ICorDebugModule> bindingBreakEvent)
    {
      var corBindingCatchpoint = bindingBreakEvent as CorBindingCatchpoint;
      return corBindingCatchpoint != null &&
             myCatchpoint.IncludeSubclasses == corBindingCatchpoint.myCatchpoint.IncludeSubclasses &&
             myCatchpoint.JustMyCode == corBindingCatchpoint.myCatchpoint.JustMyCode &&
             myCatchpoint.ExceptionName == corBindingCatchpoint.myCatchpoint.ExceptionName;
    }

    public bool ModuleEquals(ICorDebugModule module)
    {
      return false;
    }
  }
}
