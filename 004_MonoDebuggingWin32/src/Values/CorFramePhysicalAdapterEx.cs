using System.Collections.Generic;
using System.Linq;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Metadata.Reader.API;
using Mono.Debugging.Backend.CallStacks;

namespace Mono.Debugging.Win32.Values;

public static class CorFramePhysicalAdapterEx
{
    /// <summary>
    /// The frame's generic arguments for the generic parameters of its method's declaring type and of the method; empty for a frame
    /// without a function or its metadata.
    /// </summary>
    public static IDictionary<IMetadataTypeParameter, IMetadataType> GetFrameSubstitution(this CorFramePhysicalAdapter adapter)
    {
        var substitution = new Dictionary<IMetadataTypeParameter, IMetadataType>();
        var frame = adapter.Frame.Frame;
        var method = frame.GetFunctionSafe()?.GetMethodInfo(adapter.Session)?.Method;
        if (method == null)
            return substitution;

        var parameters = method.DeclaringType.TypeParameters.Concat(method.TypeParameters);
        foreach (var (parameter, argument) in parameters.Zip(frame.GetTypeParamEnumWithSkip()))
            substitution[parameter] = argument.GetMetadataType(adapter.Session);
        return substitution;
    }

    public static ulong GetAppDomainId(this IStackFrame<ICorDebugFrame> frame) =>
        frame.Frame.GetFunction().GetModule().GetAssembly().GetAppDomain().GetID();
}
