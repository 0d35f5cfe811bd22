using System.Diagnostics;
using Debugger.Common.ManagedSymbols;
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Metadata.Reader.API;
using JetBrains.UI.Interop;
using Mono.Debugging.Utils;
using Mono.Debugging.Win32.Utils;

namespace Mono.Debugging.Win32
{
  /// <summary>
  /// What the session knows of the debuggee's types, functions and process, asked of them.
  /// </summary>
  public static class CorDebuggerSessionEx
  {
    public static string GetTypeName([NotNull] this CorDebuggerSession session, [NotNull] ICorDebugType type) =>
      CorMetadataUtil.GetMetadataType(type, session).FullName;

    [NotNull]
    public static IMetadataType GetMetadataType([NotNull] this ICorDebugType type, [NotNull] CorDebuggerSession session) =>
      CorMetadataUtil.GetMetadataType(type, session);

    [NotNull]
    public static IMetadataType GetMetadataType([NotNull] this ICorDebugClass corClass, [NotNull] CorDebuggerSession session, [CanBeNull] ICorDebugType[] typeArguments = null) =>
      CorMetadataUtil.GetMetadataType(corClass, session, typeArguments);

    [CanBeNull]
    public static MethodSpecification GetMethodInfo([NotNull] this ICorDebugFunction function, [NotNull] CorDebuggerSession session) =>
      CorMetadataUtil.GetMethodInfo(function, session);

    [CanBeNull]
    public static IManagedSymbolMethod GetSymbolMethod([NotNull] this ICorDebugFunction function, [NotNull] CorDebuggerSession session, bool canGetDebugInfoFromHost = false) =>
      CorSymbolUtil.GetSymbolMethod(function, session, canGetDebugInfoFromHost);

    /// <summary>
    /// Whether the debugger steps over the method and leaves it out of call stacks: it is marked DebuggerHidden.
    /// </summary>
    public static bool IsDebuggerHidden([NotNull] this IMetadataMethod method, [NotNull] CorDebuggerSession session) =>
      MetadataUtil.HasAttributeOfTypes(method, typeof(DebuggerHiddenAttribute));

    /// <summary>
    /// Lets every thread of the process run on: the values and threads the session holds from this stop become stale.
    /// </summary>
    public static void ContinueAllThreadsWithTimeStamp([NotNull] this ICorDebugProcess process, [NotNull] CorDebuggerSession session)
    {
      HResultsEx.AssertSucceeded(process.SetAllThreadsDebugState(CorDebugThreadState.THREAD_RUN, null), "ICorDebugProcess.SetAllThreadsDebugState");
      session.ResetTimeStampHandlesAndThreads();
      HResultsEx.AssertSucceeded(process.Continue(0), "ICorDebugProcess.Continue");
    }
  }
}
