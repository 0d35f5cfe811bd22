/*
 * Base class for evaluator calls that run one debuggee function. It holds the function, its type
 * arguments and its argument values for subclasses to pass to the runtime. It also turns types and
 * values into display names for descriptions. A null entry becomes "[Unknown type]" rather than
 * failing, and FormatGenerics wraps a comma-joined name list in angle brackets.
 */
using System.Collections.Generic;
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
  public abstract class CorMethodCall : CorCall
  {
    public const string UnknownTypeName = "[Unknown type]";
    protected const string UnknownMethodName = "[Unknown method]";
    /// <summary>
    /// Argument values in call order; GetValueTypeNames shows a null entry as the unknown type name
    /// instead of reading its exact type.
    /// </summary>
    protected readonly ICorDebugValue[] Args;
    /// <summary>
    /// CorParameterizedMethodCall splits this array into the declaring type's arguments first and
    /// the method's own arguments after them.
    /// </summary>
    protected readonly ICorDebugType[] TypeArgs;
    protected readonly ICorDebugFunction Function;

    protected CorMethodCall(CorDebuggerSession corDebuggerSession, ICorDebugFunction corDebugFunction,
      [NotNull] ICorDebugType[] typeArgs, [NotNull] ICorDebugValue[] args, IThread thread,
      IValueFetchOptions options, ICorDebugEval eval)
      : base(corDebuggerSession, thread, options, eval)
    {
      Args = args;
      TypeArgs = typeArgs;
      Function = corDebugFunction;
    }

    protected IEnumerable<string> GetTypeNames(ICorDebugType[] types)
    {
      return GetTypeNames(Session, types);
    }

    public static IEnumerable<string> GetTypeNames(CorDebuggerSession session, ICorDebugType[] types)
    {
      return types.Select(t => t != null ? CorDebuggerSessionEx.GetTypeName(session, t) : UnknownTypeName);
    }

    protected IEnumerable<string> GetValueTypeNames(ICorDebugValue[] values)
    {
      return values.Select(val => val != null
        ? CorDebuggerSessionEx.GetTypeName(Session, val.GetExactType())
        : UnknownTypeName);
    }

    [NotNull]
    public static string FormatGenerics([NotNull] IEnumerable<string> typeNames)
    {
      var typeStr = typeNames.AggregateString(", ");
      // Example: ["System.Int32", "System.String"] gives "<System.Int32, System.String>", while an
      // empty sequence joins to nothing and yields "", so non-generic names get no brackets.
      return typeStr.IsNullOrEmpty() ? "" : StringEx.FormatEx("<{0}>", typeStr);
    }
  }
}
