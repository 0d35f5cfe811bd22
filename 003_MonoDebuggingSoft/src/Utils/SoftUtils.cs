using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Debugger.Soft;
using Mono.Debugging.Soft.SoftDebuggerAppDomainsInfo;

namespace Mono.Debugging.Soft.Utils;

public static class ValueUtil
{
  public static bool IsNull(this Value value) => value is PrimitiveValue { Value: null };
}

public static class RuntimeCallUtil
{
  /// <summary>
  /// Calls the runtime library's method of the type that takes the arguments, on the frame's thread: a static one without a target.
  /// </summary>
  public static Value CallRuntime(this StackFrame frame, Type type, string name, ObjectMirror target, params Value[] arguments)
  {
    var runtimeType = frame.Domain.Corlib.GetType(type.FullName);
    var method = runtimeType.GetMethods().First(candidate => candidate.IsStatic == (target == null) && candidate.Name == name && candidate.GetParameters().Length == arguments.Length &&
                                                             candidate.GetParameters().Zip(arguments, (parameter, argument) => parameter.ParameterType.IsAssignableFrom(argument.Type)).All(fits => fits));
    return target == null ? runtimeType.InvokeMethod(frame.Thread, method, arguments) : target.InvokeMethod(frame.Thread, method, arguments);
  }
}

public static class TypeMirrorUtil
{
  /// <summary>
  /// The types of that name in the loaded assemblies of the debuggee's domains.
  /// </summary>
  public static IEnumerable<TypeMirror> ForceGetTypesForName(SoftDebuggerAppDomainsManager appDomainsManager, string typeName, bool forceLoadType, bool waitUntilTypesAreaLoaded) =>
    appDomainsManager.Domains.SelectMany(domain => domain.GetAssemblies()).Select(assembly => assembly.GetType(typeName)).Where(type => type != null);
}
