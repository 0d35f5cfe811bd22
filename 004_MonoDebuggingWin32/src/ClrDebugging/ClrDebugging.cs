using System;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Lifetimes;
using JetBrains.Util;
using Microsoft.Diagnostics.Runtime;
using Mono.Debugging.Client.StartInfos;
using Mono.Debugging.Win32.ComInterfacesImpl.RuntimeEnumeration;

namespace Mono.Debugging.Tools
{
  public static class DebuggerStartInfoUtil
  {
    /// <summary>
    /// The folder the program starts in: the given one, else the program's own folder.
    /// </summary>
    public static FileSystemPath PrepareWorkingDirectory(DebuggerStartInfo startInfo) =>
      !string.IsNullOrEmpty(startInfo.WorkingDirectory) ? FileSystemPath.Parse(startInfo.WorkingDirectory) : FileSystemPath.Parse(startInfo.Command).Parent;
  }
}

namespace Mono.Debugging.Win32.ComInterfacesImpl.RuntimeEnumeration
{
  /// <summary>
  /// The .NET Framework runtimes a dump holds, as the debugging library asks for them.
  /// </summary>
  public class DesktopRuntimeEnumerator
  {
  }
}

namespace Mono.Debugging.Win32.ClrDebugging
{
  /// <summary>
  /// Makes the debugging library's object for a runtime of a target.
  /// </summary>
  public class DesktopClrDebuggingFactory
  {
  }

  /// <summary>
  /// The runtime's debugging library, which opens a process or a dump of one for ICorDebug.
  /// </summary>
  public class ClrDebugging
  {
    public ClrDebugging(DesktopClrDebuggingFactory factory)
    {
    }
  }

  public static class ClrDebuggingUtil
  {
    public static ICorDebugProcess OpenVirtualProcess(ClrDebugging clrDebugging, IDataReader dataReader, ClrInfo clrInfo, DesktopRuntimeEnumerator enumerator, Lifetime lifetime) =>
      throw new PlatformNotSupportedException("Dumps of the .NET Framework are opened by the Windows debugging library");

    public static void InitDumpDebugSession(this ICorDebugProcess process, CorDebuggerSession session, string symbols) =>
      throw new PlatformNotSupportedException("Dumps of the .NET Framework are opened by the Windows debugging library");
  }
}

namespace Mono.Debugging.Win32.ClrDebugging.CorApi2_5 { internal static class NamespaceAnchor { } }
