/*
 * Tests a helper that pins a debuggee reference value for the span of a lifetime, and the check
 * that tells Razor files by their path. The pinning test makes its string in a non-inlined helper
 * so that no hidden local of the test keeps it reachable. It then clears the other root and forces
 * collections, to show that the pin alone holds the object until its lifetime terminates.
 */
using System;
using System.Runtime.CompilerServices;
using Debugger.Common.PathResolution;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Lifetimes;
using Mono.Debugging.Win32.Utils;
using Xunit;

namespace Tests.DebuggingWin32
{
  [Collection(nameof(CorDebuggee))]
  public class CorUtilTests
  {
    /// <summary>
    /// The value of a frame's local that holds the only reference to a new string; the local is cleared afterwards through the array.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static (ICorDebugReferenceValue, WeakReference) LocalString(CorDebuggee debuggee, object[] locals)
    {
      // This array slot is the string's only root besides the pin taken later, so clearing the
      // slot leaves the pin as the only thing that can keep it alive.
      locals[0] = new string('x', 5);
      var frame = debuggee.Thread.Enter(debuggee.Method("Worker", "Keep"), 0, null, new object[0], locals);
      frame.GetLocalVariable(0, out var value);
      return ((ICorDebugReferenceValue) value, new WeakReference(locals[0]));
    }

    /// <summary>
    /// Collect, wait for finalizers, then collect again, so objects released by finalization are
    /// gone too before the weak reference is checked.
    /// </summary>
    private static bool Collected(WeakReference reference)
    {
      GC.Collect();
      GC.WaitForPendingFinalizers();
      GC.Collect();
      return !reference.IsAlive;
    }

    [Fact]
    public void APinnedValueKeepsItsObjectUntilTheLifetimeEnds()
    {
      using var debuggee = new CorDebuggee("public class Worker { public static string Keep() { var text = new string('a', 3); return text; } }", "Pinning");
      var locals = new object[1];
      var (value, reference) = LocalString(debuggee, locals);
      var pinning = new LifetimeDefinition();
      var pinned = value.TryGetPinnedValue(pinning.Lifetime);
      Assert.IsType<ICorDebugHandleValue>(pinned);
      // Drops the last ordinary root; from here only the pinned handle can keep the string alive.
      locals[0] = null;
      Assert.False(Collected(reference));
      Assert.False(pinned.IsNull());

      pinning.Terminate();
      Assert.True(Collected(reference));
    }

    [Fact]
    public void RazorFilesAreToldByTheirExtension()
    {
      var paths = new PathResolutionManager();
      Assert.True(paths.CreateSymbolUrl("file:///src/Views/Home/Index.cshtml").IsRazorFile());
      Assert.True(paths.CreateSymbolUrl("file:///src/Views/Home/Index.cshtml").ResolveUserPathOrConvertUrl().IsRazorFile());
      // A code-behind path ends in .cs, so it is not taken as a Razor file.
      Assert.False(paths.CreateUserPathFrom("/src/Views/Home/Index.cshtml.cs").IsRazorFile());
      // The extension check is case-sensitive: an upper-case CSHTML path is not a Razor file.
      Assert.False("/src/Views/Home/INDEX.CSHTML".IsRazorFile());
    }
  }
}
