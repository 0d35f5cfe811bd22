/*
 * Exposes the receiver of an instance method's frame through the shared argument-reference base,
 * which reads the argument at the index given here. Its declared type is the containing type
 * passed in. A receiver of value type is left writeable, while a receiver of reference type is
 * flagged read-only.
 */
using JetBrains.Debugger.CorApi.ComInterop;
using MetadataLite.API;
using MetadataLite.JetMetadataLite;
using Mono.Debugging.Backend.CallStacks;
using Mono.Debugging.Backend.Values.ValueReferences;
using Mono.Debugging.Backend.Values.ValueRoles;
using Mono.Debugging.Client.Values.Render;

namespace Mono.Debugging.Win32.Values.ValueReferences;

/// <summary>
/// Reference to the object an instance method runs on: the runtime's argument slot 0, typed as the frame's containing type.
/// </summary>
internal class CorThisReference : CorArgumentReferenceBase
{
    private readonly JetMetadataTypeLite myContainingType;

    public CorThisReference(IStackFrame<ICorDebugFrame> frame, JetMetadataTypeLite containingType, IValueRoleFactory<ICorValue> roleFactory)
        : base(frame, roleFactory)
    {
        myContainingType = containingType;
    }

    /// <summary>
    /// Slot 0 is where the runtime keeps the receiver of an instance method.
    /// </summary>
    protected override int ArgumentIndex => 0;

    public override string DefaultName => "this";

    public override IMetadataTypeLite DeclaredType => myContainingType;

    public override ValueOriginKind OriginKind => ValueOriginKind.This;

    /// <summary>
    /// Example: in a struct method the flags are None, while in a class method IsReadOnly is set.
    /// </summary>
    public override ValueFlags DefaultFlags => myContainingType.IsValueType ? ValueFlags.None : ValueFlags.IsReadOnly;
}
