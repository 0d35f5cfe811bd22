using JetBrains.Debugger.CorApi.ComInterop;

namespace Mono.Debugging.Win32.Utils
{
  public static class CorDebugUtil
  {
    /// <summary>
    /// Whether the function is the MoveNext of a state machine the compiler made of an async or iterator method: a type nested in the
    /// method's type with an unspeakable name.
    /// </summary>
    public static bool IsStateMachineMoveNextMethod([NotNull] this ICorDebugFunction function, [NotNull] CorDebuggerSession session)
    {
      var method = CorMetadataUtil.GetMethodInfo(function, session)?.Method;
      if (method == null || method.Name != "MoveNext" || method.DeclaringType.DeclaringType == null)
        return false;
      var typeName = method.DeclaringType.FullyQualifiedName;
      return typeName.Substring(typeName.LastIndexOf('+') + 1).StartsWith("<");
    }
  }
}
