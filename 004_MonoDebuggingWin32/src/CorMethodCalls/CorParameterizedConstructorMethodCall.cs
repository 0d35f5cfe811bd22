/*
 * Creates an object in the debuggee by running a given, possibly generic, constructor with type
 * arguments and argument values. The description is inherited from CorParameterizedMethodCall.
 */
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.ComInterop;
using Mono.Debugging.Client.Threads;
using Mono.Debugging.Client.Values.Render;

namespace Mono.Debugging.Win32.CorMethodCalls
{
  public class CorParameterizedConstructorMethodCall : CorParameterizedMethodCall
  {
    public CorParameterizedConstructorMethodCall(CorDebuggerSession session,
      [NotNull] ICorDebugFunction function, [NotNull] ICorDebugType[] typeArgs,
      [NotNull] ICorDebugValue[] args, IThread thread, IValueFetchOptions evaluationOptions, ICorDebugEval eval)
      : base(session, function, typeArgs, args, thread, evaluationOptions, eval)
    {
    }

    protected override void RuntimeInvoke()
    {
      // Unlike a plain call, this both allocates the object and runs Function on it as its
      // constructor.
      ICorDebugEvalEx.NewParameterizedObject(_eval, Function, TypeArgs, Args);
    }
  }
}
