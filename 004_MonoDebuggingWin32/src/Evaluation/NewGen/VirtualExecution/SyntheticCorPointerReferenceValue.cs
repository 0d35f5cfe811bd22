using System;
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.UI.Interop;

namespace Mono.Debugging.Win32.Evaluation.NewGen.VirtualExecution
{
  /// <summary>
  /// A pointer the interpreter holds as an address only: what it points to is a new value of the pointee type, read
  /// from the debuggee's memory at the address when the pointer is dereferenced.
  /// </summary>
  public class SyntheticCorPointerReferenceValue : ICorDebugReferenceValue
  {
    public SyntheticCorPointerReferenceValue([NotNull] ICorDebugAppDomain appDomain, long address, bool is64Bit, [NotNull] ICorDebugType pointeeType,
      [NotNull] Func<ICorDebugGenericValue> createPointee)
      : base(pointeeType, PointerSized(address, is64Bit), () => ReadPointee(appDomain.GetProcess(), (long) PointerSized(address, is64Bit), createPointee))
    {
    }

    private static ulong PointerSized(long address, bool is64Bit) => is64Bit ? (ulong) address : (uint) address;

    [CanBeNull]
    private static ICorDebugValue ReadPointee(ICorDebugProcess process, long address, Func<ICorDebugGenericValue> createPointee)
    {
      var pointee = createPointee();
      return pointee.ReadFromMemory(process, address).SUCCEEDED() ? pointee : null;
    }
  }
}
