using Debugger.Common.ManagedSymbols;
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.ComInterop;

namespace Mono.Debugging.Win32.Utils
{
  public static class CorSymbolUtil
  {
    /// <summary>
    /// The function's method as its module's symbols give it; null without symbols or without the method in them.
    /// </summary>
    [CanBeNull]
    public static IManagedSymbolMethod GetSymbolMethod([NotNull] ICorDebugFunction function, [NotNull] CorDebuggerSession session, bool canGetDebugInfoFromHost = false)
    {
      var reader = session.GetReaderForModule(function.GetModule(), canGetDebugInfoFromHost);
      return reader?.GetMethod(function.GetToken());
    }
  }
}
