using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.ComInterop;
using Mono.Debugging.Win32.CorMethodCalls;

namespace Mono.Debugging.Win32.Utils
{
  public static class CorDebugTypeUtil
  {
    /// <summary>
    /// A new object of the type with its fields zeroed and no constructor run, made by the context's evaluator; a value
    /// type's object comes boxed.
    /// </summary>
    [NotNull]
    public static ICorDebugValue NewObjectNoConstructor([NotNull] ICorDebugType type, [NotNull] CorEvaluationContext context)
    {
      var session = context.Session;
      var call = new CorNewObjectNoConstructorCall(session, type.GetClass(), type.TypeParameters(false), session.GetThread(context.Thread), context.Options, context.Eval);
      return session.RuntimeInvoke(context, call);
    }
  }
}
