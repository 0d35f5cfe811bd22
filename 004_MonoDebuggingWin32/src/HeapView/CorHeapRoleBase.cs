/*
 * Base types for debuggee objects reached by heap address instead of through a stack frame. The
 * reference records the exact address and a role factory, and always reports a value with no
 * originating frame. Asking it for its primary role hands the reference itself to the factory,
 * which picks the role. The role pairs the object's reified type with that reference and the
 * ICorDebugProcess5 interface. Subclasses supply the display name and the actual value.
 */
using JetBrains.Debugger.CorApi.ComInterop;
using MetadataLite.API;
using Mono.Debugging.Backend.Values.ValueReferences;
using Mono.Debugging.Backend.Values.ValueRoles;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.Values.Render;
using Mono.Debugging.Win32.TypeSystem;
using TypeSystem;

namespace Mono.Debugging.Win32.HeapView
{
  /// <summary>
  /// An object on the debuggee's heap, found by its address rather than through a frame.
  /// </summary>
  public abstract class CorHeapValueReferenceBase : IValueReference<ICorValue>
  {
    protected CorHeapValueReferenceBase(ulong exactValueAddress, IValueRoleFactory<ICorValue> roleFactory)
    {
      ExactValueAddress = exactValueAddress;
      RoleFactory = roleFactory;
    }

    public ulong ExactValueAddress { get; }
    public abstract string DefaultName { get; }
    /// <summary>
    /// Heap objects are not tied to a frame, so callers reading this must handle null.
    /// </summary>
    public IStackFrame OriginatingFrame => null;
    public IValueRoleFactory<ICorValue> RoleFactory { get; }
    /// <summary>
    /// Reports true unconditionally; no missing-value state is modelled here.
    /// </summary>
    public bool HasValue() => true;
    public abstract ICorValue GetValue(IValueFetchOptions options);
    public IValueRole GetPrimaryRole(IValueFetchOptions options) => RoleFactory.GetPrimaryRole(this, options);
  }

  /// <summary>
  /// A role of a heap object, read from the debuggee's memory through the process.
  /// </summary>
  public abstract class CorHeapRoleBase : IValueRole<ICorValue>
  {
    protected CorHeapRoleBase(CorReifiedType reifiedType, CorHeapValueReferenceBase valueReference, ICorDebugProcess5 corDebugProcess,
      IValueFetchOptions creationOptions)
    {
      CorReifiedType = reifiedType;
      HeapReference = valueReference;
      CorDebugProcess = corDebugProcess;
    }

    protected CorReifiedType CorReifiedType { get; }
    protected CorHeapValueReferenceBase HeapReference { get; }
    protected ICorDebugProcess5 CorDebugProcess { get; }
    public IMetadataTypeLite Type => CorReifiedType.MetadataType;
    public IReifiedType ReifiedType => CorReifiedType;
    public IValueReference<ICorValue> ValueReference => HeapReference;
  }
}
