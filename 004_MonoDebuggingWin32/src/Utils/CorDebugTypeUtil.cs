using JetBrains.Debugger.CorApi.ComInterop;
using Mono.Debugging.Win32.CorMethodCalls;

namespace Mono.Debugging.Win32.Utils
{
  public static class CorDebugTypeUtil
  {
    /// <summary>
    /// A new object of the type in the debuggee, its fields zeroed and no constructor run; a struct comes boxed.
    /// </summary>
    [NotNull]
    public static ICorDebugValue NewObjectNoConstructor([NotNull] ICorDebugType type, [NotNull] CorEvaluationContext context)
    {
      var session = context.Session;
      var corClass = CorMetadataUtil.GetCorTypeClass(type, session, context.AppDomain);
      var call = new CorNewObjectNoConstructorCall(session, corClass, type.TypeParameters(false), session.GetThread(context.Thread), context.Options, context.Eval);
      return session.RuntimeInvoke(context, call);
    }
  }
}
