/*
 * Represents one breakpoint bound to a method offset in a loaded module, wrapping an
 * ICorDebugFunctionBreakpoint. The constructor takes the runtime breakpoint and registers a
 * lifetime termination callback that deactivates it, so ending the lifetime is what releases the
 * binding. Subclasses add nothing but their runtime type. Equals compares that type along with
 * offset, method token and module to tell bindings apart.
 */
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Lifetimes;
using JetBrains.Metadata.Access;
using JetBrains.PlatformUtil;
using JetBrains.Util;
using Mono.Debugging.Client.Breakpoints;

namespace Mono.Debugging.Win32.Breakpoints
{
  public abstract class CorBindingBreakpoint : IBindingBreakEvent<ICorDebugModule>
  {
    private readonly MetadataToken myMethodToken;
    private readonly Lifetime myLifetime;
    private readonly ICorDebugModule myModule;
    private readonly int myOffset;
    /// <summary>
    /// Built from the caller's id plus the module name; it appears only in log messages and takes
    /// no part in Equals.
    /// </summary>
    private readonly string myID;
    private IDebuggerBreakEvent myDebuggerBreakEvent;
    private readonly ILogger myLogger;
    private readonly ICorDebugFunctionBreakpoint myBreakpoint;

    protected CorBindingBreakpoint(Lifetime lifetime, [NotNull] ILogger logger, [NotNull] ICorDebugModule module,
      [NotNull] ICorDebugFunctionBreakpoint breakpoint, MetadataToken methodToken, int offset,
      bool isInternalBreakEvent, string id)
    {
      myLifetime = lifetime;
      myModule = module;
      myLogger = logger;
      myBreakpoint = breakpoint;
      myMethodToken = methodToken;
      myOffset = offset;
      myID = id + "__" + module.GetName();

      IsInternalBreakEvent = isInternalBreakEvent;

      lifetime.OnTermination(
        () =>
        {
          DisableBreakpointSafe();
        });
    }

    /// <summary>
    /// Created on first access and cached, so later callers get the same wrapper around the runtime
    /// breakpoint.
    /// </summary>
    IDebuggerBreakEvent IBindingBreakEvent<ICorDebugModule>.DebuggerBreakEvent => myDebuggerBreakEvent ??
      (myDebuggerBreakEvent = new DebuggerBreakEvent<ICorDebugBreakpoint>(myBreakpoint));

    private void SetEnabled(bool value)
    {
      myLogger.Verbose($"{(value ? "activate" : "deactivate")} breakpoint: {myID}");
      myBreakpoint.Activate(value);
    }

    private void DisableBreakpointSafe()
    {
      // Exceptions from deactivation are discarded so the termination callback does not throw into
      // lifetime teardown.
      try
      {
        SetEnabled(false);
      }
      catch
      {
      }
    }

    public bool IsInternalBreakEvent { get; }

    public bool Equals(IBindingBreakEvent<ICorDebugModule> bindingBreakEvent)
    {
      var corBindingBreakpoint = bindingBreakEvent as CorBindingBreakpoint;
      return corBindingBreakpoint != null &&
             corBindingBreakpoint.GetType() == GetType() &&
             corBindingBreakpoint.myOffset == myOffset &&
             corBindingBreakpoint.myMethodToken == myMethodToken &&
             corBindingBreakpoint.myModule == myModule;
    }

    public bool ModuleEquals(ICorDebugModule module)
    {
      return myModule == module;
    }
  }
}
