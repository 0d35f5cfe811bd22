/*
 * Creates the evaluation contexts used by the native frame values provider in CorDebug sessions;
 * the one override here is the only change to the inherited provider.
 */
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Debugger.CorApi.SharpGenUtil;
using JetBrains.Util;
using Mono.Debugging.Autofac;
using Mono.Debugging.Backend.CallStacks;
using Mono.Debugging.Client.DebuggerOptions;

namespace Mono.Debugging.Win32.CallStacks
{
  [DebuggerSessionComponent(typeof(CorDebuggerType))]
  public class CorNativeFrameValuesProvider : NativeFrameValuesProvider<ICorDebugFrame, CorEvaluationContext, ICorValue>
  {
    private readonly CorDebuggerSession mySession;

    public CorNativeFrameValuesProvider(CorDebuggerSession session, ILogger logger) : base(logger)
    {
      mySession = session;
    }

    protected override CorEvaluationContext CreateEvaluationContextGeneric(IStackFrame<ICorDebugFrame> frame, IEvaluationOptions options)
    {
      // Evaluates against the frame's caller, and falls back to the frame itself when CallerFrame
      // is null so a context is always produced.
      return new CorEvaluationContext(mySession, frame.CallerFrame ?? frame, options, true);
    }
  }
}
