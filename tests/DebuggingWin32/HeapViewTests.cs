/*
 * Reads a string that lives in the debuggee's heap through a string heap role, which is built from
 * the string's reified type, the process's type id for its address, a heap reference and the
 * evaluation options. The role must give the length, the whole text and a substring, and must
 * refuse a range that runs past the end.
 */
using System;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Debugger.CorApi.SharpGenUtil;
using Mono.Debugging.Backend.Values.ValueRoles;
using Mono.Debugging.Win32;
using Mono.Debugging.Win32.HeapView;
using Mono.Debugging.Win32.TypeSystem;
using Autofac;
using Mono.Debugging.Win32.Utils;
using Xunit;

namespace Tests.DebuggingWin32
{
  [Collection(nameof(CorDebuggee))]
  public class HeapViewTests
  {
    private const string Source = @"namespace Target
{
  public static class Texts
  {
    public static void Hold(string text) { }
  }
}
";

    [Fact]
    public void AStringIsReadFromTheDebuggeesMemoryByTheStringLayout()
    {
      using var debuggee = new CorDebuggee(Source, "CorHeap");
      var frame = debuggee.Enter(debuggee.Method("Target.Texts", "Hold"), 0, null, new object[] {new string("heap view".ToCharArray())});
      ((ICorDebugILFrame) frame.Frame).GetArgument(0, out var text);
      // The cookie is disposed only when the method returns, so the pinned value stays held for
      // every read below.
      using var pinned = text.GetPinnedValueCookie();
      var roles = debuggee.Components.Resolve<IValueRoleFactory<ICorValue>>();
      var reference = new CorHeapValueReference(SimpleCorValue.Create(pinned.Value), roles);
      var process = debuggee.Session.CorProcess.QIStrong<ICorDebugProcess5>();
      // An HRESULT of 0 means the process found a type for the object's exact address; that id is
      // handed to the role.
      Assert.Equal(0, process.GetTypeID(reference.ExactValueAddress, out var typeId));
      var role = new CorStringHeapRole(((CorTypeUniverse) debuggee.Session.TypeUniverse).GetReifiedType(text.GetExactType()), typeId, reference, process, debuggee.Session.EvaluationOptions);

      Assert.Equal(9, role.Length);
      Assert.Equal("heap view", role.GetString());
      Assert.Equal("view", role.GetSubstring(5, 4));
      // Start 6 with length 4 reaches index 10, past the nine characters, so it throws; start 5
      // with length 4 ends exactly at 9 and is accepted.
      Assert.Throws<InvalidOperationException>(() => role.GetSubstring(6, 4));
    }
  }
}
