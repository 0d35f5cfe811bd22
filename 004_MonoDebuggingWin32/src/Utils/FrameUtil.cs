using Debugger.Common.ManagedSymbols;
using Debugger.Common.Ranges;
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Debugger.CorApi.SharpGenUtil;
using Mono.Debugging.Client;
using Mono.Debugging.Client.CallStacks;

namespace Mono.Debugging.Win32.Utils
{
  public static class FrameUtil
  {
    /// <summary>
    /// The sequence point of the frame's IP. The IP of a frame that is not the active one is where its call returns to, so the point is
    /// taken of the instruction before it, the call. With skipHidden, a hidden point gives way to the visible one before it.
    /// </summary>
    [CanBeNull]
    public static IManagedSequencePoint GetSequencePoint([NotNull] this ICorDebugFrame frame, bool isActiveFrame, [NotNull] CorDebuggerSession session,
      bool canGetDebugInfoFromHost, bool skipHidden, bool forceGetExternalReader)
    {
      var ilFrame = frame.QI<ICorDebugILFrame>();
      var function = frame.GetFunctionSafe();
      if (ilFrame == null || function == null)
        return null;
      var method = CorSymbolUtil.GetSymbolMethod(function, session, canGetDebugInfoFromHost || forceGetExternalReader);
      if (method == null)
        return null;
      var (ip, mappingResult) = ilFrame.GetIPAndMappingResult();
      if ((mappingResult & (CorDebugMappingResult.MAPPING_NO_INFO | CorDebugMappingResult.MAPPING_UNMAPPED_ADDRESS)) != 0)
        return null;
      var offset = isActiveFrame || ip == 0 ? ip : ip - 1;
      return method.GetSequencePoint(offset, skipHidden);
    }

    /// <summary>
    /// Whether the frame shows as user code: it has a visible source position, is not hidden, and its code is not external.
    /// </summary>
    public static StackFrameOrigin GetFrameOrigin([NotNull] this ICorDebugFrame frame, [CanBeNull] IManagedSequencePoint sequencePoint, bool isHidden,
      [NotNull] CorExternalCodeInfoProvider externalCodeInfoProvider)
    {
      if (sequencePoint == null || sequencePoint.IsHidden || isHidden)
        return StackFrameOrigin.External;
      return externalCodeInfoProvider.GetFrameInfo(frame) == ExternalCodeInfo.ExternalCode ? StackFrameOrigin.External : StackFrameOrigin.User;
    }
  }
}
