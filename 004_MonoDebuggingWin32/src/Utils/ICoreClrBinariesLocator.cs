using JetBrains.Util;

namespace Mono.Debugging.Win32.Utils
{
  /// <summary>
  /// Finds the folder of the runtime that a process runs on.
  /// </summary>
  public interface ICoreClrBinariesLocator
  {
    FileSystemPath GetCoreClrBinariesDirectoryForProcess(int processId);
  }
}
