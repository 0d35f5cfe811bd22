using System;
using System.Runtime.InteropServices;
using JetBrains.Annotations;
using JetBrains.Util;
using Mono.Debugging.Win32.Utils;

namespace Mono.Debugging.Win32.VersionSupport
{
  /// <summary>
  /// The debugger files of a runtime folder: the debugging shim library, when it is there.
  /// </summary>
  public class CoreClrDebugFiles
  {
    private CoreClrDebugFiles(FileSystemPath dbgShimLibrary)
    {
      DbgShimLibrary = dbgShimLibrary;
    }

    /// <summary>
    /// The empty path when the folder or the library in it is missing.
    /// </summary>
    public FileSystemPath DbgShimLibrary { get; }

    public static string DbgShimLibraryName =>
      RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "dbgshim.dll" : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "libdbgshim.dylib" : "libdbgshim.so";

    public static CoreClrDebugFiles FromShimDirectory([CanBeNull] FileSystemPath directory)
    {
      var library = directory.IsNullOrEmpty() ? null : directory.Combine(DbgShimLibraryName);
      return new CoreClrDebugFiles(library != null && library.ExistsFile ? library : FileSystemPath.Empty);
    }
  }

  public static class CoreClrDebugFilesUtil
  {
    /// <summary>
    /// The shim beside the runtime this debugger runs on; null when there is none.
    /// </summary>
    [CanBeNull]
    public static FileSystemPath DbgShimLibraryFromCurrentRuntime(ICoreClrBinariesLocator locator)
    {
      var library = CoreClrDebugFiles.FromShimDirectory(locator.GetCoreClrBinariesDirectoryForProcess(Environment.ProcessId)).DbgShimLibrary;
      return library.IsEmpty ? null : library;
    }
  }
}
