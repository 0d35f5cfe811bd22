/*
 * Adapts the shared async call-stack reconstruction to the Win32 debugger. The base class asks
 * this provider whether a frame runs a state machine's MoveNext method, which requires a
 * resolvable function. It also obtains evaluation contexts here, which always use the session's
 * own evaluation options with caching enabled.
 */
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.PlatformUtil;
using JetBrains.Util;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.CallStacks;
using Mono.Debugging.Backend.CallStacks.Async;
using Mono.Debugging.Backend.Frames;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Utils;
using Mono.Debugging.Win32.Utils;

namespace Mono.Debugging.Win32.CallStacks.Async
{
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class CorAsyncFramesProvider : AsyncFramesProviderBase<ICorDebugFrame, CorEvaluationContext, ICorDebugType, ICorValue>
  {
    public new CorDebuggerSession Session => ((CorDebuggerSession) base.Session);

    public CorAsyncFramesProvider(ILogger logger) : base(logger)
    {
    }

    protected override bool IsFrameMoveNextMethod(StackFrame<ICorDebugFrame> frame)
    {
      var function = frame.Frame.GetFunctionSafe();
      return function != null && function.IsStateMachineMoveNextMethod(Session);
    }

    protected override CorEvaluationContext CreateEvaluationContext(IStackFrame<ICorDebugFrame> frame) =>
      new CorEvaluationContext(Session, frame, Session.EvaluationOptions, useCaches: true);
  }
}
