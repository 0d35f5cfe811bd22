/*
 * Supplies the Win32 evaluation context that the shared async frame values logic uses to read
 * values of async frames. Each context is built from the session, the frame and the caller's
 * options, with caches turned on.
 */
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.PlatformUtil;
using JetBrains.Util;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.CallStacks;
using Mono.Debugging.Backend.CallStacks.Async;
using Mono.Debugging.Client.DebuggerOptions;

namespace Mono.Debugging.Win32.CallStacks.Async
{
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class CorAsyncFrameValuesProvider : AsyncFrameValuesProvider<ICorDebugFrame, CorEvaluationContext, ICorValue>
  {
    private readonly CorDebuggerSession mySession;

    public CorAsyncFrameValuesProvider(CorDebuggerSession session, ILogger logger) : base(logger)
    {
      mySession = session;
    }

    protected override CorEvaluationContext CreateEvaluationContextGeneric(IStackFrame<ICorDebugFrame> frame, IEvaluationOptions options)
      => new CorEvaluationContext(mySession, frame, options, useCaches: true);
  }
}
