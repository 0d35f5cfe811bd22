/*
 * Reads and writes one local variable of a stack frame through the runtime's IL frame, by slot
 * index. The name comes from the symbols' scoped local when there is one, and otherwise from a V_
 * name built from the slot index. The declared type comes from the method body's local signature,
 * with the frame's generic substitution applied. Reads go through a cache built over
 * GetValueNoCache, which does the actual fetch. SetValue copies into the live slot value and then
 * drops the cache, so the next GetValue fetches the value again.
 */
using System.Collections.Generic;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Debugger.CorApi.SharpGenUtil;
using JetBrains.Interop.WinApi;
using JetBrains.Metadata.Reader.API;
using JetBrains.UI.Interop;
using MetadataLite.API;
using MetadataLite.JetMetadataLite;
using Mono.Debugging.Backend.CallStacks;
using Mono.Debugging.Backend.Values.ValueReferences;
using Mono.Debugging.Backend.Values.ValueRoles;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.Values;
using Mono.Debugging.Client.Values.Render;

namespace Mono.Debugging.Win32.Values.ValueReferences;

/// <summary>
/// Reference to one local variable of a frame by its IL slot, named from the symbols and typed from the method's local signature.
/// Values are cached until ResetCache or until a write.
/// </summary>
internal class CorLocalVariableReference : ICachedValueReference<ICorValue>
{
    private readonly ScopedLocalVariable? mySymbolLocal;
    private readonly IMethodBodyLocalVariable? myBodyLocal;
    private readonly IDictionary<IMetadataTypeParameter, IMetadataType> myFrameSubstitution;
    private readonly int myIndex;
    private readonly IStackFrame<ICorDebugFrame> myFrame;
    private readonly IValueRoleFactory<ICorValue> myRoleFactory;
    private readonly CachedValue<ICorValue, IValueFetchOptions?> myValue;

    public CorLocalVariableReference(
        ScopedLocalVariable? symbolLocal,
        IMethodBodyLocalVariable? bodyLocal,
        IDictionary<IMetadataTypeParameter, IMetadataType> frameSubstitution,
        int index,
        IStackFrame<ICorDebugFrame> frame,
        IValueRoleFactory<ICorValue> roleFactory)
    {
        mySymbolLocal = symbolLocal;
        myBodyLocal = bodyLocal;
        myFrameSubstitution = frameSubstitution;
        myIndex = index;
        myFrame = frame;
        myRoleFactory = roleFactory;
        // The cache is created with the role factory's IsValid as its validity check.
        myValue = this.CreateCache(roleFactory.IsValid);
    }

    /// <summary>
    /// Example: a local with no symbol entry in slot 3 is shown as V_3.
    /// </summary>
    public string DefaultName => mySymbolLocal?.Name ?? $"V_{myIndex}";

    /// <summary>
    /// Null when the method body has no local for this slot. Otherwise the local's generic
    /// parameters are replaced by the frame's actual type arguments before the type is turned into
    /// its lite form.
    /// </summary>
    public IMetadataTypeLite? DeclaredType => myBodyLocal == null ? null : myBodyLocal.Type.SubstituteGenericArguments(myFrameSubstitution).ToLite();

    public ValueOriginKind OriginKind => ValueOriginKind.LocalVariable;

    public ValueFlags DefaultFlags => ValueFlags.None;

    public ICorValue GetValueNoCache(IValueFetchOptions? options)
    {
        // QI yields null for a frame that is not an IL frame, which has no IL locals to read.
        var ilFrame = myFrame.Frame.QI<ICorDebugILFrame>();
        if (ilFrame == null)
            throw ValueErrors.LocalVariableReadError("The frame is not IL frame");

        // A failed HRESULT becomes an evaluator error carrying the full message for that HRESULT.
        var hr = ilFrame.GetLocalVariable(myIndex, out var corDebugValue);
        if (hr.FAILED())
            throw ValueErrors.LocalVariableReadError(HResultHelpers.GetFullMessageForHr((HResults)hr));

        return SimpleCorValue.Create(corDebugValue);
    }

    public ICorValue GetValue(IValueFetchOptions? options) => myValue.Get(options)!;

    public bool IsWriteable => true;

    public void ResetCache() => myValue.Reset();

    public void SetValue(ICorValue value, IValueFetchOptions? options)
    {
        // The slot is fetched fresh instead of from the cache, so the copy goes into the
        // variable's current value.
        var corDebugValue = GetValueNoCache(options).Value;
        value.Value.CopyTo(corDebugValue, forceReferenceCopy: false);
        // The cache is reset after the copy, so a later GetValue reads the new content instead of
        // the value cached before the write.
        myValue.Reset();
    }

    public IStackFrame OriginatingFrame => myFrame;

    public IValueRole GetPrimaryRole(IValueFetchOptions? options) => myRoleFactory.GetPrimaryRole(this, options);

    public IDebuggerHierarchyObject Parent => myFrame;

    public IValueRoleFactory<ICorValue> RoleFactory => myRoleFactory;

    public bool HasValue() => true;
}
