using JetBrains.Debugger.CorApi.ComInterop;
using Mono.Debugging.Client;

namespace Mono.Debugging.Win32
{
  /// <summary>
  /// Sessions over ICorDebug; the components marked with it serve both runtimes below.
  /// </summary>
  public class CorDebuggerType : DebuggerType
  {
  }

  public class DesktopClrDebuggerType : CorDebuggerType
  {
  }

  public class GenericCoreClrDebuggerType : CorDebuggerType
  {
  }

  /// <summary>
  /// A value of the debuggee as the ICorDebug back end passes it around.
  /// </summary>
  public interface ICorValue
  {
    [NotNull] ICorDebugValue Value { get; }
  }
}
