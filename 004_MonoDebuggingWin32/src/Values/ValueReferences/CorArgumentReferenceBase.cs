/*
 * Base for value references that read an IL frame argument slot by index and cache the value they
 * fetch. GetValue reads through the cache, while GetValueNoCache goes straight to the frame.
 * SetValue writes into the frame's current value and then clears the cache.
 */
using Mono.Debugging.Backend.CallStacks;
using Mono.Debugging.Backend.Values.ValueReferences;
using Mono.Debugging.Backend.Values.ValueRoles;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.Values;
using Mono.Debugging.Client.Values.Render;
using Mono.Debugging.Utils;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Interop.WinApi;
using JetBrains.UI.Interop;
using JetBrains.Debugger.CorApi.SharpGenUtil;
using MetadataLite.API;

namespace Mono.Debugging.Win32.Values.ValueReferences;

public abstract class CorArgumentReferenceBase : ICachedValueReference<ICorValue>
{
    private readonly IStackFrame<ICorDebugFrame> myFrame;
    private readonly IValueRoleFactory<ICorValue> myRoleFactory;
    private readonly CachedValue<ICorValue, IValueFetchOptions?> myValue;

    protected CorArgumentReferenceBase(IStackFrame<ICorDebugFrame> frame, IValueRoleFactory<ICorValue> roleFactory)
    {
        myFrame = frame;
        myRoleFactory = roleFactory;
        // The cache is created with the role factory's IsValid as its validity check.
        myValue = this.CreateCache(roleFactory.IsValid);
    }

    protected abstract int ArgumentIndex { get; }

    public abstract string DefaultName { get; }

    public abstract IMetadataTypeLite DeclaredType { get; }

    public abstract ValueOriginKind OriginKind { get; }

    public abstract ValueFlags DefaultFlags { get; }

    public ICorValue GetValueNoCache(IValueFetchOptions? options)
    {
        // Every failure is reported as an argument read error: a non-IL frame, or a failed
        // GetArgument with the HRESULT turned into its full message.
        var ilFrame = myFrame.Frame.QI<ICorDebugILFrame>();
        if (ilFrame == null)
            throw ValueErrors.ArgumentReadError("The frame is not IL frame");

        var hr = ilFrame.GetArgument(ArgumentIndex, out var corDebugValue);
        if (hr.FAILED())
        {
            var message = HResultHelpers.GetFullMessageForHr((HResults)hr);
            throw ValueErrors.ArgumentReadError(message);
        }

        // The raw CorDebug value is wrapped so callers receive an ICorValue.
        return SimpleCorValue.Create(corDebugValue);
    }

    public ICorValue GetValue(IValueFetchOptions? options) => myValue.Get(options)!;

    public bool IsWriteable => true;

    public void ResetCache() => myValue.Reset();

    public void SetValue(ICorValue value, IValueFetchOptions? options)
    {
        // Reads a fresh value past the cache and copies the new value into it in place with
        // forceReferenceCopy set to false; the reset after the copy makes the next GetValue read
        // the updated slot again.
        var corDebugValue = GetValueNoCache(options).Value;
        value.Value.CopyTo(corDebugValue, forceReferenceCopy: false);
        myValue.Reset();
    }

    public IStackFrame OriginatingFrame => myFrame;

    public IValueRole GetPrimaryRole(IValueFetchOptions? options) => myRoleFactory.GetPrimaryRole(this, options);

    /// <summary>
    /// The parent in the debugger hierarchy is the frame that owns the argument.
    /// </summary>
    public IDebuggerHierarchyObject Parent => myFrame;

    public IValueRoleFactory<ICorValue> RoleFactory => myRoleFactory;

    public bool HasValue() => true;
}
