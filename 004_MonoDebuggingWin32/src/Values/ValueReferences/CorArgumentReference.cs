/*
 * Represents one method argument of a CorDebug IL frame. It is named after its metadata parameter,
 * and its declared type comes from substituting the frame's generic arguments into the parameter
 * type; reading and writing go through the base class by slot index.
 */
using System.Collections.Generic;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Reader.Impl;
using MetadataLite.JetMetadataLite;
using Mono.Debugging.Backend.CallStacks;
using Mono.Debugging.Backend.Values.ValueReferences;
using Mono.Debugging.Backend.Values.ValueRoles;
using Mono.Debugging.Client.Values.Render;
using Mono.Debugging.Utils;

namespace Mono.Debugging.Win32.Values.ValueReferences;

internal class CorArgumentReference : CorArgumentReferenceBase
{
    private readonly IMetadataParameter myMetadataParameter;
    private readonly IDictionary<IMetadataTypeParameter, IMetadataType> myFrameSubstitution;

    public CorArgumentReference(
        IStackFrame<ICorDebugFrame> frame,
        IMetadataParameter metadataParameter,
        IDictionary<IMetadataTypeParameter, IMetadataType> frameSubstitution,
        int argumentIndex,
        IValueRoleFactory<ICorValue> roleFactory)
        : base(frame, roleFactory)
    {
        myMetadataParameter = metadataParameter;
        myFrameSubstitution = frameSubstitution;
        // The slot index already includes the shift for the implicit `this` of instance methods.
        ArgumentIndex = argumentIndex;
    }

    protected override int ArgumentIndex { get; }

    public override string DefaultName => myMetadataParameter.Name;

    /// <summary>
    /// Recomputed on each access. For example, a parameter of type T with the substitution T to int
    /// gives int.
    /// </summary>
    public override global::MetadataLite.API.IMetadataTypeLite DeclaredType => global::MetadataLite.JetMetadataLite.JetMetadataToLite.ToLite(MetadataTypeUtil.SubstituteGenericArguments(myMetadataParameter.Type, myFrameSubstitution));

    public override ValueOriginKind OriginKind => ValueOriginKind.ArgumentVariable;

    public override ValueFlags DefaultFlags => ValueFlags.IsReadOnly;
}
