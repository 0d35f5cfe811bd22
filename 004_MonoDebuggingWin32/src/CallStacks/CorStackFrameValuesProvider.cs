/*
 * Provides the generic frame values provider for CorDebug sessions, limited to frames that expose
 * ICorDebugILFrame. Its contexts are built on the frame itself, while the native provider uses the
 * caller frame.
 */
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Debugger.CorApi.SharpGenUtil;
using JetBrains.Util;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.CallStacks;
using Mono.Debugging.Client.DebuggerOptions;

namespace Mono.Debugging.Win32.CallStacks
{
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class CorStackFrameValuesProvider : GenericFrameValuesProvider<ICorDebugFrame, CorEvaluationContext, ICorValue>
  {
    private readonly CorDebuggerSession mySession;

    public CorStackFrameValuesProvider(CorDebuggerSession session, ILogger logger) : base(logger)
    {
      mySession = session;
    }

    protected override CorEvaluationContext CreateEvaluationContextGeneric(IStackFrame<ICorDebugFrame> frame, IEvaluationOptions options)
    {
      return new CorEvaluationContext(mySession, frame, options, true);
    }

    public override bool IsApplicable(IStackFrame<ICorDebugFrame> frame)
    {
      // The base check runs first, and a null QueryInterface result for the IL frame interface
      // rejects the frame.
      return base.IsApplicable(frame) && frame.Frame.QI<ICorDebugILFrame>() != null;
    }
  }
}
