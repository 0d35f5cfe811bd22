/*
 * Checks the binding wrappers for native breakpoints and catchpoints. Line and method breakpoints
 * are created on functions entered in a CorDebuggee and wrapped together with their module, token
 * and lifetime. Ending a wrapper's lifetime deactivates only its own breakpoint. Wrappers are
 * compared by module, token, IL offset and kind, while their names and lifetimes are ignored. A
 * catchpoint wrapper compares by exception type and settings, and cannot be re-enabled once its
 * lifetime has ended.
 */
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Lifetimes;
using JetBrains.Metadata.Access;
using JetBrains.Util.Logging;
using Mono.Debugging.Client.Breakpoints;
using Mono.Debugging.Win32.Breakpoints;
using Xunit;

namespace Tests.DebuggingWin32
{
  /// <summary>
  /// Being in this xUnit collection keeps these tests from running in parallel with others in it.
  /// </summary>
  [Collection(nameof(CorDebuggee))]
  public class BreakpointTests
  {
    private const string Source = "public class Worker { public int Add(int a, int b) { var sum = a + b; return sum; } public int Sub(int a, int b) { return a - b; } }";

    [Fact]
    public void BreakpointsAreBoundToTheFunctionsCodeAndSwitchedOffWhenTheirLifetimeEnds()
    {
      using var debuggee = new CorDebuggee(Source, "Breakpoints");
      var logger = Logger.GetLogger(typeof(BreakpointTests));
      var add = debuggee.Thread.Enter(debuggee.Method("Worker", "Add"), 0, null, new object[2], new object[2]).GetFunction();
      var sub = debuggee.Thread.Enter(debuggee.Method("Worker", "Sub"), 0, null, new object[2], new object[1]).GetFunction();
      var module = add.GetModule();
      var token = new MetadataToken(add.GetToken());
      // The line breakpoint is placed at IL offset 3 of Add, and the same offset is given to its
      // wrapper.
      add.GetILCode().CreateBreakpoint(3, out var lineBreakpoint);
      add.CreateBreakpoint(out var entryBreakpoint);
      var lineLifetime = new LifetimeDefinition();
      // The line wrapper has a lifetime of its own, while the entry wrapper is tied to the
      // debuggee's lifetime.
      var line = new CorBindingLineBreakpoint(lineLifetime.Lifetime, logger, module, lineBreakpoint, token, 3, false, "line");
      var entry = new CorBindingMethodBreakpoint(debuggee.Lifetime, logger, module, entryBreakpoint, token, "entry");
      lineBreakpoint.Activate(true);
      entryBreakpoint.Activate(true);

      // The binding exposes the native breakpoint, and its function must carry Add's token.
      var bound = (DebuggerBreakEvent<ICorDebugBreakpoint>) ((IBindingBreakEvent<ICorDebugModule>) line).DebuggerBreakEvent;
      Assert.Equal(token.Value, ((ICorDebugFunctionBreakpoint) bound.Breakpoint).GetFunction().GetToken());
      // The method breakpoint reports itself as an internal break event, and the line breakpoint
      // does not.
      Assert.Equal((false, true), (line.IsInternalBreakEvent, entry.IsInternalBreakEvent));

      // Ending only the line lifetime deactivates the line breakpoint and leaves the entry one
      // active.
      lineLifetime.Terminate();
      lineBreakpoint.IsActive(out var lineActive);
      entryBreakpoint.IsActive(out var entryActive);
      Assert.Equal((false, true), (lineActive, entryActive));
      // Disposing the debuggee ends the lifetime that the entry wrapper was bound to.
      debuggee.Dispose();
      entryBreakpoint.IsActive(out entryActive);
      Assert.False(entryActive);

      var sameModule = sub.GetModule();
      // Sub lives in the same module as Add, so the module comparison holds.
      Assert.True(line.ModuleEquals(sameModule));
      // Equal despite another name and lifetime, because module, token and offset match.
      Assert.True(line.Equals(new CorBindingLineBreakpoint(Lifetime.Eternal, logger, sameModule, lineBreakpoint, token, 3, false, "other")));
      // Differs only in offset, 4 instead of 3.
      Assert.False(line.Equals(new CorBindingLineBreakpoint(Lifetime.Eternal, logger, module, lineBreakpoint, token, 4, false, "line")));
      Assert.False(line.Equals(new CorBindingLineBreakpoint(Lifetime.Eternal, logger, module, lineBreakpoint, new MetadataToken(sub.GetToken()), 3, false, "line")));
      // A line wrapper never equals the method wrapper, even with the same token.
      Assert.False(entry.Equals(new CorBindingLineBreakpoint(Lifetime.Eternal, logger, module, entryBreakpoint, token, 0, true, "entry")));
    }

    [Fact]
    public void ACatchpointIsOffOnceItsLifetimeEndsAndEqualsAnotherOfTheSameSettings()
    {
      var lifetime = new LifetimeDefinition();
      var catchpoint = new CorBindingCatchpoint(new Catchpoint(lifetime.Lifetime, "System.InvalidOperationException", true, false)) {Enabled = true};
      Assert.True(catchpoint.Enabled);
      Assert.True(catchpoint.Equals(new CorBindingCatchpoint(new Catchpoint(Lifetime.Eternal, "System.InvalidOperationException", true, false))));
      // Changing only the first flag makes the catchpoints unequal.
      Assert.False(catchpoint.Equals(new CorBindingCatchpoint(new Catchpoint(Lifetime.Eternal, "System.InvalidOperationException", false, false))));
      Assert.False(catchpoint.Equals(new CorBindingCatchpoint(new Catchpoint(Lifetime.Eternal, "System.Exception", true, false))));
      // The catchpoint wrapper exposes no native break event.
      Assert.Null(catchpoint.DebuggerBreakEvent);

      lifetime.Terminate();
      // Once the lifetime has ended, setting Enabled to true has no effect.
      catchpoint.Enabled = true;
      Assert.False(catchpoint.Enabled);
    }
  }
}
