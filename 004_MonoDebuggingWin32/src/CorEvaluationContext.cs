/*
 * Binds expression evaluation to one stack frame of a debugged thread. It exposes that frame's
 * thread, function and app domain, plus an evaluator created on the thread. The constructor takes
 * the thread from the frame's call stack and creates the evaluator once. CopyFrom later takes
 * another context's thread and session but keeps its own frame and evaluator.
 */
using System;
using Mono.Debugging.Backend;
using Mono.Debugging.Backend.CallStacks;
using Mono.Debugging.Backend.EvaluationContextOverConcretes;
using Mono.Debugging.Backend.Threads;
using Mono.Debugging.Client;
using Mono.Debugging.Client.CallStacks;
using Mono.Debugging.Client.DebuggerOptions;
using Mono.Debugging.Client.Threads;
using Mono.Debugging.Evaluation;
using Mono.Debugging.Win32.Values;
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.ComInterop;

namespace Mono.Debugging.Win32 {
  [Obsolete]
  public class CorEvaluationContext : EvaluationContext {
    private readonly IStackFrame<ICorDebugFrame> myStackFrame;

    internal CorEvaluationContext([NotNull] CorDebuggerSession session, [NotNull] IStackFrame<ICorDebugFrame> stackFrame, [NotNull] IEvaluationOptions options, bool useCaches = true) : base(options, useCaches, session) {
      myStackFrame = stackFrame;
      Session = session;
      // The call stack's thread must be an IThread<ICorDebugThread>, or this cast throws.
      Thread = ((IThread<ICorDebugThread>) stackFrame.CallStack.Thread).Thread;
      // Eval is get-only, so this evaluator stays for the context's whole life.
      Eval = Thread.CreateEval();
    }

    public CorDebuggerSession Session { get; private set; }

    public override Mono.Debugging.Client.CallStacks.IStackFrame StackFrame => myStackFrame;

    [NotNull]
    public ICorDebugEval Eval { get; }

    [NotNull]
    public ICorDebugThread Thread { get; private set; }

    [NotNull]
    public ICorDebugFrame Frame => myStackFrame.Frame;

    /// <summary>
    /// Frame and Function are fetched again on every access, not cached.
    /// </summary>
    [NotNull]
    public ICorDebugFunction Function => Frame.GetFunction();

    [NotNull]
    public ICorDebugAppDomain AppDomain => FramePhysicalAdapter.AppDomain;
    /// <summary>
    /// The frame's physical adapter must be a CorFramePhysicalAdapter; AppDomain depends on this
    /// cast.
    /// </summary>
    [NotNull]
    public CorFramePhysicalAdapter FramePhysicalAdapter => (CorFramePhysicalAdapter) StackFrame.ToInternal().PhysicalAdapter;

    public override void CopyFrom(EvaluationContext ctx) {
      base.CopyFrom(ctx);
      // ctx must be a CorEvaluationContext, or the cast throws after the base copy has already
      // run.
      var other = (CorEvaluationContext) ctx;
      Thread = other.Thread;
      Session = other.Session;
    }
  }
}
