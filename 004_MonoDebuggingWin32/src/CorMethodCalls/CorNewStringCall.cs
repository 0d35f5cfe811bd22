/*
 * Creates a managed string in the debuggee holding a copy of the given text. It prefers the
 * length-aware API and falls back to the basic one when that interface is unavailable.
 */
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Debugger.CorApi.SharpGenUtil;
using JetBrains.UI.Interop;
using Mono.Debugging.Client.Threads;
using Mono.Debugging.Client.Values.Render;

namespace Mono.Debugging.Win32.CorMethodCalls
{
  public class CorNewStringCall : CorCall
  {
    private readonly string myString;


    public CorNewStringCall(CorDebuggerSession corDebuggerSession, string @string, IThread thread, IValueFetchOptions options,
      ICorDebugEval eval)
      : base(corDebuggerSession, thread, options, eval)
    {
      myString = @string;
    }

    protected override void RuntimeInvoke()
    {
      // QI yields null when the evaluator lacks ICorDebugEval2. The length-aware call passes the
      // exact character count, so embedded null characters are kept, while the fallback takes the
      // text alone.
      var eval2 = _eval.QI<ICorDebugEval2>();
      if (eval2 != null)
        HResultsEx.AssertSucceeded(eval2.NewStringWithLength(myString, (uint)myString.Length),
          "eval.NewString(((ushort*)pch), uint iLength)");
      else
        HResultsEx.AssertSucceeded(_eval.NewString(myString), "eval.NewString(((ushort*)pch))");
    }

    protected override string GetDescription() => $"NewString {myString}";
  }
}
