using System.Collections.Generic;
using System.Linq;
using Mono.Debugger.Soft;
using Mono.Debugging.Soft.SoftDebuggerAppDomainsInfo;

namespace Mono.Debugging.Soft.Utils;

public static class ValueUtil
{
  public static bool IsNull(this Value value) => value is PrimitiveValue { Value: null };
}

public static class TypeMirrorUtil
{
  /// <summary>
  /// The types of that name in the loaded assemblies of the debuggee's domains.
  /// </summary>
  public static IEnumerable<TypeMirror> ForceGetTypesForName(SoftDebuggerAppDomainsManager appDomainsManager, string typeName, bool forceLoadType, bool waitUntilTypesAreaLoaded) =>
    appDomainsManager.Domains.SelectMany(domain => domain.GetAssemblies()).Select(assembly => assembly.GetType(typeName)).Where(type => type != null);
}
