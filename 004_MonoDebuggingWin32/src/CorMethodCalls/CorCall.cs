/*
 * Runs one evaluation on a debuggee thread and turns its outcome into a value or an exception. A
 * subclass starts the evaluation in RuntimeInvoke, which must return only once the evaluation has
 * ended. Invoke then checks that the evaluator is idle and maps its result code.
 */
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.UI.Interop;
using JetBrains.Util;
using Mono.Debugging.Client.Threads;
using Mono.Debugging.Client.Values.Render;
using Mono.Debugging.Evaluation;

namespace Mono.Debugging.Win32.CorMethodCalls
{
  /// <summary>
  /// One evaluation in the debuggee through its thread's evaluator: the call starts it, and the result is what the
  /// evaluator gives when it is done; an exception thrown in the debuggee is the result's exception.
  /// </summary>
  public abstract class CorCall
  {
    private const int FuncEvalHasException = 0x0013182C;
    private const int FuncEvalAborted = 0x0013182D;
    private const int FuncEvalHasNoResult = 0x0013182E;

    protected readonly ICorDebugEval _eval;

    protected CorCall(CorDebuggerSession session, IThread thread, IValueFetchOptions options, ICorDebugEval eval)
    {
      Session = session;
      Thread = thread;
      Options = options;
      _eval = eval;
    }

    public CorDebuggerSession Session { get; }
    public IThread Thread { get; }
    public IValueFetchOptions Options { get; }

    public virtual string Description => GetDescription();

    protected abstract void RuntimeInvoke();

    protected abstract string GetDescription();

    [NotNull]
    public ICorDebugValue Invoke()
    {
      Session.Logger.Verbose($"Invoke {Description}");
      RuntimeInvoke();
      HResultsEx.AssertSucceeded(_eval.IsActive(out var active), "eval.IsActive");
      // An evaluator still active means RuntimeInvoke returned before the evaluation ended.
      if (active)
        throw new EvaluatorException($"Evaluation of {Description} did not end");
      var hr = _eval.GetResult(out var result);
      // The three named codes are handled first. A missing result becomes the void value instance,
      // and the exception case names the thrown type. Any other code must pass the success
      // assertion before its result is returned.
      switch (hr)
      {
        case FuncEvalHasNoResult:
          return JetBrains.Debugger.CorApi.SharpGenUtil.ICorDebugVoidValue.Instance;
        case FuncEvalAborted:
          throw new EvaluatorException($"Evaluation of {Description} was aborted");
        case FuncEvalHasException:
          throw new EvaluatorException($"{Description} threw {CorDebuggerSessionEx.GetTypeName(Session, result.GetExactType())}");
      }
      HResultsEx.AssertSucceeded(hr, "eval.GetResult");
      return result;
    }
  }
}
