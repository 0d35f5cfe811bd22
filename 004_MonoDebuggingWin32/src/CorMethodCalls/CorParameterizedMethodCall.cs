/*
 * Invokes a possibly generic function in the debuggee with its type arguments and argument values.
 * The description splits the flat type argument list into declaring type and method parts, then
 * prints both declared parameter types and the runtime types of the actual arguments. When method
 * info cannot be found, it falls back to "[Unknown method]".
 */
using System.Linq;
using JetBrains;
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Metadata.Reader.API;
using JetBrains.Util;
using Mono.Debugging.Client.Threads;
using Mono.Debugging.Client.Values.Render;

namespace Mono.Debugging.Win32.CorMethodCalls
{
  public class CorParameterizedMethodCall : CorMethodCall
  {
    public CorParameterizedMethodCall([NotNull] CorDebuggerSession corDebuggerSession, [NotNull] ICorDebugFunction function,
      [NotNull] ICorDebugType[] typeArgs, [NotNull] ICorDebugValue[] args, IThread thread, IValueFetchOptions evaluationOptions,
      ICorDebugEval corDebugEval)
      : base(corDebuggerSession, function, typeArgs, args, thread, evaluationOptions, corDebugEval)
    {
    }

    protected override void RuntimeInvoke()
    {
      ICorDebugEvalEx.CallParameterizedFunction(_eval, Function, TypeArgs, Args);
    }

    protected override string GetDescription()
    {
      // Can return null, which leads to the UnknownMethodName description below.
      var method = Function.GetMethodInfo(Session);
      string stringDescription;
      if (method != null)
      {
        var corMethod = method.Method;
        var declaringType = corMethod.DeclaringType;
        string declaringTypeName;
        ICorDebugType[] declaringTypeArgs, methodTypeArgs;
        if (declaringType != null)
        {
          declaringTypeName = declaringType.FullyQualifiedName;
          // Example: declaring type with 2 type parameters, method with 1, TypeArgs [Int32,
          // String, Boolean] give declaringTypeArgs [Int32, String] and methodTypeArgs [Boolean].
          var declaringTypeParams = declaringType.TypeParameters.Length;
          declaringTypeArgs = TypeArgs.Take(declaringTypeParams).ToArray();
          methodTypeArgs = TypeArgs.Skip(declaringTypeParams).ToArray();
        }
        else
        {
          // With no declaring type, every type argument is treated as the method's own.
          declaringTypeArgs = new ICorDebugType[0];
          methodTypeArgs = TypeArgs;

          declaringTypeName = UnknownTypeName;
        }

        var methodName = corMethod.Name;
        // Declared parameter types from metadata; argsStr below holds the exact runtime types of
        // the values passed, so both views appear side by side.
        var paramTypeNames = corMethod.Parameters.Select(param => param.Type.FullName).AggregateString(", ");
        var isStaticMethod = corMethod.IsStatic;

        var declaringTypeArgNames = GetTypeNames(declaringTypeArgs);
        var methodTypeArgNames = GetTypeNames(methodTypeArgs);
        var argsStr = GetValueTypeNames(Args).AggregateString(", ");

        // Produces text such as "static method Ns.Type::Name(System.Int32)", with generic brackets
        // only where type arguments exist.
        var methodStr = StringEx.FormatEx("{0} method {1}{2}::{3}{4}({5})", isStaticMethod ? "static" : "instance",
          declaringTypeName, FormatGenerics(declaringTypeArgNames), methodName, FormatGenerics(methodTypeArgNames),
          paramTypeNames);

        stringDescription = $"{methodStr} with actual parameters {argsStr}";
      }
      else
      {
        stringDescription = UnknownMethodName;
      }

      return stringDescription;
    }
  }
}
