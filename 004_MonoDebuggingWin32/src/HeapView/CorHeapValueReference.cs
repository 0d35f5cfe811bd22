using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Debugger.CorApi.SharpGenUtil;
using JetBrains.UI.Interop;
using Mono.Debugging.Backend.Values.ValueRoles;
using Mono.Debugging.Client.Values.Render;

namespace Mono.Debugging.Win32.HeapView
{
  /// <summary>
  /// An object of the heap held by a handle: its address is the one the handle refers to.
  /// </summary>
  public class CorHeapValueReference : CorHeapValueReferenceBase
  {
    private readonly ICorValue myHandle;

    public CorHeapValueReference(ICorValue handle, IValueRoleFactory<ICorValue> roleFactory) : base(AddressOf(handle.Value), roleFactory)
    {
      myHandle = handle;
    }

    private static ulong AddressOf(ICorDebugValue handle)
    {
      HResultsEx.AssertSucceeded(handle.QIStrong<ICorDebugReferenceValue>().GetValue(out var address), "ICorDebugReferenceValue.GetValue");
      return address;
    }

    public override string DefaultName => $"0x{ExactValueAddress:X}";
    public override ICorValue GetValue(IValueFetchOptions options) => myHandle;
  }
}
