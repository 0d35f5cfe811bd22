/*
 * Finds the directory holding the CoreCLR runtime library loaded into a given process, with a
 * separate lookup for each OS. On Windows it scans the process module list for coreclr.dll, on
 * Linux it reads /proc/<pid>/maps through `cat` and matches lines naming libcoreclr.so, and on
 * macOS it walks the process memory regions for a mapping ending in libcoreclr.dylib. Each lookup
 * returns the parent directory of the library, or null when no usable match is found.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Mono.Debugging.Autofac;
using JetBrains.Interop;
using JetBrains.Interop.MacOsX;
using JetBrains.Util;

namespace Mono.Debugging.Win32.Utils
{
  [DebuggerGlobalComponent]
  public class CoreClrBinariesLocator : ICoreClrBinariesLocator
  {
    /// <summary>
    /// Errno value from the macOS region query; only a code other than this one is logged as a
    /// warning when the walk stops.
    /// </summary>
    private const int EINVAL = 22;

    private readonly ILogger myLogger;

    private readonly string myCoreClrModuleName = "coreclr.dll";
    private readonly string myLibCoreClrMacName = "libcoreclr.dylib";

    /// <summary>
    /// Matches one /proc maps line (address range, four permission flags, offset, device, inode,
    /// path) whose path ends in libcoreclr.so, and captures the path.
    /// </summary>
    private readonly Regex myLinuxMapsLineWithLibCoreClrRegex =
      new Regex(@"(?<address>[\d\w]+-[\d\w]+)\s+(?<permissions>[r-][w-][x-][p-])\s+(?<offset>[\d\w]+)\s+(?<device>[\d\w]+:[\d\w]+)\s+(?<file_number>\d+)\s+(?<path>/.+libcoreclr\.so)$");

    public CoreClrBinariesLocator(ILogger logger)
    {
      myLogger = logger;
    }

    /// <summary>
    /// Dispatches on the running OS; any platform other than Windows, macOS or Linux throws
    /// ArgumentException.
    /// </summary>
    public FileSystemPath GetCoreClrBinariesDirectoryForProcess(int processId)
    {
      switch (PlatformUtil.RuntimePlatform)
      {
        case PlatformUtil.Platform.Windows:
          return GetCoreClrDirectoryWindows(processId, myLogger);
        case PlatformUtil.Platform.MacOsX:
          return GetCoreClrDirectoryMac(processId, myLogger);
        case PlatformUtil.Platform.Linux:
          return GetCoreClrDirectoryLinux(processId, myLogger);
        default:
          throw new ArgumentException("Unsupported operating system");
      }
    }

    /// <summary>
    /// Returns null if `cat` cannot start, no maps line matches, or the matched file no longer
    /// exists; stderr output is only logged.
    /// </summary>
    private FileSystemPath GetCoreClrDirectoryLinux(int processId, ILogger logger)
    {
      var startInfo = new ProcessStartInfo
      {
        FileName = "cat",
        Arguments = $"/proc/{processId}/maps",
        UseShellExecute = false,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
      };

      using var process = Process.Start(startInfo);
      if (process == null)
      {
        return null;
      }

      // Standard output is read to the end before waiting on the process, so a full output pipe
      // cannot block the child while this side waits.
      var filtered = process.StandardOutput.ReadToEnd().Split('\n')
        .SelectNotNull(line =>
        {
          var match = myLinuxMapsLineWithLibCoreClrRegex.Match(line);
          if (!match.Success)
          {
            return null;
          }

          return match.Groups["path"].Value;
        })
        .ToList();

      process.WaitForExit(1000);

      var error = process.StandardError.ReadToEnd();
      if (!error.IsNullOrEmpty())
      {
        logger.Warn(error);
      }
      
      if (filtered.IsNullOrEmpty())
      {
        return null;
      }

      // The library usually appears in several mappings with the same path, so the first match is
      // enough.
      var libcoreclrPath = FileSystemPath.TryParse(filtered.First());
      if (!libcoreclrPath.ExistsFile)
      {
        return null;
      }
      
      return libcoreclrPath.Parent;
    }


    /// <summary>
    /// If no matching module's directory exists, the parent of the last matching module is still
    /// returned; it is null only when nothing matches.
    /// </summary>
    private FileSystemPath GetCoreClrDirectoryWindows(int processId, ILogger logger)
    {
      using var process = Process.GetProcessById(processId);

      FileSystemPath coreClrDirectory = null;
      foreach (var module in process.Modules)
      {
        var processModule = module as ProcessModule;
        if (processModule != null && processModule.ModuleName.Equals(myCoreClrModuleName, StringComparison.OrdinalIgnoreCase))
        {
          var fileSystemPath = FileSystemPath.TryParse(processModule.FileName);
          if (!fileSystemPath.IsNullOrEmpty())
            coreClrDirectory = fileSystemPath.Parent;
          // Stops at the first match whose directory exists on disk.
          if (!coreClrDirectory.IsNullOrEmpty() && coreClrDirectory.ExistsDirectory)
          {
            break;
          }
        }
      }

      return coreClrDirectory;
    }

    /// <summary>
    /// Walks the regions in address order, starting at zero, until the query returns a non-zero
    /// code.
    /// </summary>
    private unsafe FileSystemPath GetCoreClrDirectoryMac(int processId, ILogger logger)
    {
      ulong address = 0;
      int resultCode;
      var file = new proc_regionwithpathinfo();

      while ((resultCode = LibSystemKernelDylib.Helpers.ProcPidRegionPathInfo2(processId, address, out file)) == 0)
      {
        var path = Marshal.PtrToStringAnsi((IntPtr) file.prp_vip.vip_path);

        // The first region with a matching path decides the result: a path that does not exist
        // yields null and scanning stops.
        if (path.EndsWith(myLibCoreClrMacName))
        {
          var corclrPath = FileSystemPath.TryParse(path);
          if (corclrPath.ExistsFile)
            return corclrPath.Parent;
          return null;
        }

        // Moves to the end of the current region, e.g. a region at 0x1000 with size 0x2000 makes
        // the next query start at 0x3000.
        address = (ulong) ((long) file.prp_prinfo.pri_address + (long) file.prp_prinfo.pri_size);
      }

      if (resultCode != EINVAL)
      {
        logger.Warn($"Can't get proc region info, errno: {resultCode}");
      }

      return null;
    }
  }
}
