/*
 * Extension methods that reach the CorDebug frame behind a client IStackFrame.
 */
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Debugger.CorApi.SharpGenUtil;
using Mono.Debugging.Client.CallStacks;

namespace Mono.Debugging.Win32.CallStacks
{
  public static class StackFrameEx
  {
    [NotNull]
    public static ICorDebugFrame CorFrame([NotNull] this IStackFrame stackFrame)
    {
      // The cast throws if the frame does not implement the backend generic interface.
      return ((Backend.CallStacks.IStackFrame<ICorDebugFrame>)stackFrame).Frame;
    }
    
    [CanBeNull]
    public static ICorDebugILFrame CorILFrame([NotNull] this IStackFrame stackFrame)
    {
      // Returns null when the frame is not an IL frame.
      return stackFrame.CorFrame().QI<ICorDebugILFrame>();
    }
  }
}
