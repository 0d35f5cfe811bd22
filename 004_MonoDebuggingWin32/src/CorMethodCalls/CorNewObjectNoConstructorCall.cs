/*
 * Two evaluator calls. The first allocates an instance of a possibly generic class without running
 * any constructor, and its description still reads as "default constructor Name<Args>::.ctor()".
 * The second runs a static constructor through the ordinary parameterized call path with no
 * arguments.
 */
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.ComInterop;
using Mono.Debugging.Client.Threads;
using Mono.Debugging.Client.Values.Render;

namespace Mono.Debugging.Win32.CorMethodCalls
{
  public class CorNewObjectNoConstructorCall : CorCall
  {
    private readonly ICorDebugClass myClassWithDefaultCtor;
    private readonly ICorDebugType[] myTypeArgs;

    public CorNewObjectNoConstructorCall(CorDebuggerSession corDebuggerSession, [NotNull] ICorDebugClass classWithDefaultCtor,
      [NotNull] ICorDebugType[] typeArgs, IThread thread, IValueFetchOptions options, ICorDebugEval eval)
      : base(corDebuggerSession, thread, options, eval)
    {
      myClassWithDefaultCtor = classWithDefaultCtor;
      myTypeArgs = typeArgs;
    }

    protected override void RuntimeInvoke()
    {
      // The type arguments give the generic instantiation of the class; for a non-generic class
      // the array is empty.
      ICorDebugEvalEx.NewParameterizedObjectNoConstructor(_eval, myClassWithDefaultCtor, myTypeArgs);
    }

    /// <summary>
    /// Public Description forwards to GetDescription, so callers see the same text that is built
    /// for logs.
    /// </summary>
    public override string Description => GetDescription();

    protected override string GetDescription()
    {
      var typeNames = CorMethodCall.GetTypeNames(Session, myTypeArgs);
      var fullName = myClassWithDefaultCtor.GetMetadataType(Session, myTypeArgs).FullName;
      return $"default constructor {fullName}{CorMethodCall.FormatGenerics(typeNames)}::.ctor()";
    }
  }

  /// <summary>
  /// Reuses CorParameterizedMethodCall's invocation and description, and passes an empty argument
  /// array because a static constructor takes no parameters.
  /// </summary>
  public class CorStaticConstructorCall : CorParameterizedMethodCall
  {
    public CorStaticConstructorCall(CorDebuggerSession session, [NotNull] ICorDebugFunction function, [NotNull] ICorDebugType[] typeArgs, IThread thread,
      IValueFetchOptions evaluationOptions, ICorDebugEval eval)
      : base(session, function, typeArgs, new ICorDebugValue[0], thread, evaluationOptions, eval)
    {
    }
  }
}
