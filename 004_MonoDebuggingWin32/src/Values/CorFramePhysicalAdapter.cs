/*
 * Adapts a CorDebug stack frame so the value layer can read its arguments, locals, `this`,
 * instruction pointer and generic context. Several facts are computed on first access and kept in
 * nullable fields: the app domain, whether the frame is managed, the generic arguments and the
 * containing type. Argument and local enumerations yield value references that carry the frame and
 * a generic substitution, so the values themselves are read later. Generic arguments are read from
 * the frame's type parameter list and split into type-level and method-level parts, and the
 * containing type is then built from the type-level part. The factory builds an adapter for a
 * given frame from the session and an injected value services facade.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Debugger.CorApi.SharpGenUtil;
using JetBrains.Interop.WinApi;
using JetBrains.Metadata.Debug.Pdb.PdbDefinition;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Reader.Impl;
using JetBrains.Metadata.Reader.Impl.CustomDebugInformation;
using JetBrains.UI.Interop;
using JetBrains.Util;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.CallStacks;
using Mono.Debugging.Backend.Values;
using Mono.Debugging.Backend.Values.ValueReferences;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Win32.TypeSystem;
using Mono.Debugging.Win32.Values.ValueReferences;

namespace Mono.Debugging.Win32.Values;

public class CorFramePhysicalAdapter : IFramePhysicalAdapter<ICorValue>
{
    private readonly IStackFrame<ICorDebugFrame> myFrame;
    private readonly IValueServicesFacade<ICorValue> myValueServicesFacade;
    private readonly CorDebuggerSession mySession;
    private readonly CorTypeUniverse myCorTypeUniverse;
    /// <summary>
    /// Null until AllGenericArgs first computes it; after that, the same pair of lists is returned
    /// for the life of the adapter.
    /// </summary>
    private (IReadOnlyList<global::TypeSystem.IReifiedType> TypeArgs, IReadOnlyList<global::TypeSystem.IReifiedType> MethodArgs)? myGenericArguments;
    private global::TypeSystem.IReifiedType? myContainingType;
    private ICorDebugAppDomain? myAppDomain;
    private bool? myIsManaged;

    /// <summary>
    /// Queried on every access rather than cached, and throws InvalidOperationException with this
    /// message when the underlying frame is not an IL frame.
    /// </summary>
    private ICorDebugILFrame IlFrame =>
        myFrame.Frame.QIThrowError<ICorDebugILFrame>("The frame is not IL frame", s => new InvalidOperationException(s));

    public CorFramePhysicalAdapter(IStackFrame<ICorDebugFrame> frame, IValueServicesFacade<ICorValue> valueServicesFacade, CorDebuggerSession session)
    {
        myFrame = frame;
        myValueServicesFacade = valueServicesFacade;
        mySession = session;
        // The cast requires the facade's type universe to be a CorTypeUniverse; any other
        // implementation throws InvalidCastException here.
        myCorTypeUniverse = (CorTypeUniverse)valueServicesFacade.TypeUniverse;
    }

    internal IStackFrame<ICorDebugFrame> Frame => myFrame;

    internal CorDebuggerSession Session => mySession;

    [NotNull]
    public ICorDebugAppDomain AppDomain => myAppDomain ??= myFrame.Frame.GetFunction().GetModule().GetAssembly().GetAppDomain();

    public int IP
    {
        get
        {
            // The mapping result is ignored here; a failed HRESULT is reported as -1 instead of
            // throwing.
            var hr = IlFrame.GetIP(out var ip, out _);
            return !hr.FAILED() ? (int)ip : -1;
        }
    }

    public int LocalVariableCount => IlFrame != null ? (int)IlFrame.GetLocalsCount() : 0;

    public int ArgumentCount => IlFrame != null ? (int)IlFrame.GetArgumentsCount() : 0;

    public ulong AppDomainId => AppDomain.GetID();

    /// <summary>
    /// Computed once: the frame counts as managed when it supports ICorDebugILFrame.
    /// </summary>
    public bool IsManaged => myIsManaged ?? (myIsManaged = GetIsManaged()).Value;

    private bool GetIsManaged() => myFrame.Frame.Is<ICorDebugILFrame>();

    public global::MetadataLite.API.IMetadataMethodLite? Method
    {
        get
        {
            // Returns null when the frame has no function or the session cannot resolve its method
            // info.
            var methodInfo = myFrame.Frame.GetFunctionSafe()?.GetMethodInfo(mySession);
            return methodInfo == null ? null : global::MetadataLite.JetMetadataLite.JetMetadataToLite.ToLite(methodInfo.Method, methodInfo.OwnerType);
        }
    }

    public IEnumerable<IValueReference<ICorValue>> GetArguments()
    {
        var ilFrame = IlFrame;
        if (ilFrame == null)
            yield break;

        var corDebugFunction = ilFrame.GetFunctionSafe();
        if (corDebugFunction == null)
            yield break;

        var methodSpecification = corDebugFunction.GetMethodInfo(mySession);
        var frameSubstitution = this.GetFrameSubstitution();
        if (methodSpecification == null)
            yield break;

        // Metadata parameters exclude the implicit `this`, but IL frame argument slots include it
        // at slot 0 for instance methods. For an instance method Foo(a, b), a reads slot 1 and b
        // reads slot 2; for a static one, a reads slot 0.
        var thisOffset = methodSpecification.Method.IsStatic ? 0 : 1;
        for (var i = 0; i < methodSpecification.Method.Parameters.Length; i++)
        {
            var metadataParameter = methodSpecification.Method.Parameters[i];
            yield return new CorArgumentReference(myFrame, metadataParameter, frameSubstitution, i + thisOffset, myValueServicesFacade.RoleFactory);
        }
    }

    public IValueReference<ICorValue>? GetThis()
    {
        // Reads the containing type and method through the frame's registered physical adapter;
        // yields null for static methods or when either is unknown.
        var frameAdapter = ((IStackFrameInternal)myFrame).PhysicalAdapter;
        var containingType = frameAdapter.ContainingType;
        if (containingType == null)
            return null;

        var method = frameAdapter.Method;
        if (method == null || method.IsStatic)
            return null;

        // The cast throws if the containing type's metadata is not a JetMetadataTypeLite.
        return new CorThisReference(myFrame, (global::MetadataLite.JetMetadataLite.JetMetadataTypeLite)containingType.MetadataType, myValueServicesFacade.RoleFactory);
    }

    public IReadOnlyList<global::TypeSystem.IReifiedType> TypeGenericArguments => AllGenericArgs.TypeArgs;

    public IReadOnlyList<global::TypeSystem.IReifiedType> MethodGenericArguments => AllGenericArgs.MethodArgs;

    /// <summary>
    /// A null result is not cached, so a frame without method info recomputes it on every access.
    /// </summary>
    public global::TypeSystem.IReifiedType ContainingType => myContainingType ??= GetContainingType();

    public IEnumerable<IValueReference<ICorValue>> GetLocalVariables()
    {
        var ilFrame = IlFrame;
        if (ilFrame == null)
            yield break;

        var corDebugFunction = ilFrame.GetFunctionSafe();
        if (corDebugFunction == null)
            yield break;

        var frameSubstitution = this.GetFrameSubstitution();
        // The symbol method can be null when no debug information is available;
        // CanGetDebugInfoFromHost controls whether the host may supply it.
        var symbolMethod = corDebugFunction.GetSymbolMethod(mySession, myFrame.FrameCalculationOptions.CanGetDebugInfoFromHost);
        var rootScope = symbolMethod?.RootScope;
        var bodyLocalVariables = GetBodyLocalVariables(corDebugFunction, mySession);
        // With symbols, only locals in scope at the current IL offset are yielded, with their
        // symbol info; without symbols, every local slot is yielded by index and has no symbol
        // info.
        if (rootScope != null)
        {
            ilFrame.GetIP(out var offset, out _).AssertSucceeded("IlFrame.GetIP(out offset, out _)");
            var locals = rootScope.GetLocalVariablesRecursiveForOffset((int)offset);
            foreach (var localVariable in locals)
            {
                // Body locals are indexed by IL slot, so the symbol's IlIndex picks the matching
                // signature entry; if decoding returned no array, the entry stays null.
                var bodyLocalVariable = bodyLocalVariables?[localVariable.IlIndex];
                yield return new CorLocalVariableReference(localVariable, bodyLocalVariable, frameSubstitution, localVariable.IlIndex, myFrame, myValueServicesFacade.RoleFactory);
            }
        }
        else
        {
            var localsCount = ilFrame.GetLocalsCount();
            for (var index = 0; index < localsCount; index++)
            {
                var bodyLocalVariable = bodyLocalVariables?[index];
                yield return new CorLocalVariableReference(null, bodyLocalVariable, frameSubstitution, index, myFrame, myValueServicesFacade.RoleFactory);
            }
        }
    }

    [CanBeNull]
    private static IMethodBodyLocalVariable[]? GetBodyLocalVariables(ICorDebugFunction corDebugFunction, CorDebuggerSession session)
    {
        var methodInfo = corDebugFunction.GetMethodInfo(session);
        if (methodInfo != null)
        {
            // The local signature token is decoded against the method's own assembly and generic
            // context, so the entries line up with IL local slots.
            corDebugFunction.GetLocalVarSigToken(out var localVarSigToken).AssertSucceeded("corDebugFunction.GetLocalVarSigToken(out localVarSigToken)");
            return MethodBodyUtil.DecodeLocalVariables(localVarSigToken, methodInfo.Method, methodInfo.Method.Assembly, TypeDecodeContext.CreateContextFromMethod(methodInfo.Method));
        }

        return null;
    }
    
    /// <summary>
    /// Returns true whenever it cannot decide: no IL frame, failed IP read, unmapped IP, no
    /// hoisted-scope data, or an index past the scope table. It returns false only when the IP is
    /// known to lie outside that scope.
    /// </summary>
    public bool ScopeMatchesCurrentIP(int fieldScopeIndex0Based)
    {
        var ilFrame = IlFrame.QI<ICorDebugILFrame>();
        if (ilFrame == null)
            return true;

        var ipHr = ilFrame.GetIP(out var ip, out var mappingResult);
        if (ipHr.FAILED())
            return true;

        // Without a mapped IP the IL offset is meaningless, so no scope test is made.
        if (mappingResult is CorDebugMappingResult.MAPPING_NO_INFO or CorDebugMappingResult.MAPPING_UNMAPPED_ADDRESS)
            return true;

        var symbolMethod = ilFrame.GetFunction().GetSymbolMethod(mySession, false);
        if (symbolMethod?.StateMachineHoistedLocalScopes is not StateMachineHoistedLocalScopesData scopes || fieldScopeIndex0Based >= scopes.Scopes.Length)
            return true;

        var scope = scopes.Scopes[fieldScopeIndex0Based];
        // The end is exclusive: a scope from 10 of length 10 matches IPs 10 through 19.
        return ip >= scope.StartOffset && ip < scope.EndOffset;
    }

    /// <summary>
    /// The non-generic interface members forward to the ICorValue versions.
    /// </summary>
    IEnumerable<IValueReference> IFramePhysicalAdapter.GetLocalVariables()
    {
        return GetLocalVariables();
    }

    IEnumerable<IValueReference> IFramePhysicalAdapter.GetArguments()
    {
        return GetArguments();
    }

    IValueReference? IFramePhysicalAdapter.GetThis()
    {
        return GetThis();
    }

    private global::TypeSystem.IReifiedType? GetContainingType()
    {
        var corDebugFunction = myFrame.Frame.GetFunctionSafe();
        if (corDebugFunction == null)
            return null;

        var methodInfo = corDebugFunction.GetMethodInfo(mySession);
        if (methodInfo == null)
            return null;

        // The declaring type is taken as an open class type and closed with the frame's type-level
        // generic arguments. For example, a method of List<T> whose frame reports int becomes
        // List<int>.
        var methodDeclaringType = methodInfo.Method.DeclaringType.ToClassType();
        var metadataGenericTypeLite = global::MetadataLite.JetMetadataLite.JetMetadataToLite.ToLite(methodDeclaringType);
        var metadataTypeLite = metadataGenericTypeLite.MakeGenericType(TypeGenericArguments.Select(t => t.MetadataType).ToArray());
        // Throws instead of returning null when the type universe cannot reify the closed type in
        // this app domain.
        return myCorTypeUniverse.GetReifiedType(myFrame.GetAppDomainId(), metadataTypeLite) ??
            throw new InvalidOperationException($"Cannot get reified type for {metadataTypeLite}");
    }

    private (IReadOnlyList<global::TypeSystem.IReifiedType> TypeArgs, IReadOnlyList<global::TypeSystem.IReifiedType> MethodArgs) AllGenericArgs => myGenericArguments ??= GetAllGenericArguments();

    private (IReadOnlyList<global::TypeSystem.IReifiedType> TypeArgs, IReadOnlyList<global::TypeSystem.IReifiedType> MethodArgs) GetAllGenericArguments()
    {
        // The frame lists the type's generic arguments first and then the method's. For
        // Dictionary<TKey,TValue>.Foo<U> with frame list [string, int, bool], the declaring type
        // has two type parameters, so the type arguments are [string, int] and the method
        // arguments are [bool].
        var frameTypeArguments = myFrame.Frame.GetTypeParamEnumWithSkip(0);
        var corDebugFunction = myFrame.Frame.GetFunctionSafe();
        if (corDebugFunction != null)
        {
            var methodInfo = corDebugFunction.GetMethodInfo(mySession);
            if (methodInfo != null)
            {
                var genericParametersCount = methodInfo.Method.DeclaringType.TypeParameters.Length;
                var typeArgTypes = frameTypeArguments.Take(genericParametersCount);
                var methodArgTypes = frameTypeArguments.Skip(genericParametersCount);
                var typeArgs = typeArgTypes.Select(corDebugType => myCorTypeUniverse.GetReifiedType(corDebugType)).ToArray();
                var methodArgs = methodArgTypes.Select(corDebugType => myCorTypeUniverse.GetReifiedType(corDebugType)).ToArray();
                return (typeArgs, methodArgs);
            }
        }

        // Without a function or method info, both lists are empty.
        return (EmptyList<global::TypeSystem.IReifiedType>.Instance, EmptyList<global::TypeSystem.IReifiedType>.Instance);
    }
}

/// <summary>
/// Registered as a session component for the CorDebug debugger type; ValueServicesFacade is set by
/// injection after construction and must be set before CreateAdapter is called.
/// </summary>
[DebuggerSessionComponent(typeof(CorDebuggerType))]
public class CorFramePhysicalAdapterFactory : IFramePhysicalAdapterFactory<ICorDebugFrame>
{
    private readonly CorDebuggerSession mySession;

    [Injected]
    public IValueServicesFacade<ICorValue> ValueServicesFacade { get; protected internal set; }

    public CorFramePhysicalAdapterFactory(CorDebuggerSession session)
    {
        mySession = session;
    }

    public IFramePhysicalAdapter CreateAdapter(IStackFrame<ICorDebugFrame> frame) => new CorFramePhysicalAdapter(frame, ValueServicesFacade, mySession);
}
