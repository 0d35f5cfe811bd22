/*
 * Gathers information about running processes on Windows, macOS and Linux, and decides which CLR
 * runtimes each one hosts. GetProcessInfo dispatches by platform and turns any escaping exception
 * into a null result. Whole-system snapshots are taken once and cached in an IUserDataHolder: a
 * pid-to-command-line map, and on Windows the set of pids owning a dotnet-diagnostic pipe. Callers
 * therefore create one holder with InitUserDataHolder and pass it for every process in a pass. On
 * Windows, desktop CLR versions come from the debugging API when bitness matches this process,
 * otherwise from a caller-supplied enumerator. Core CLR and UWP checks serve as fallbacks.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using JetBrains.Annotations;
using JetBrains.Debugger.CorApi.ComInterop;
using JetBrains.Interop.WinApi;
using JetBrains.Lifetimes;
using JetBrains.Platform.DebuggerAgent.Model;
using JetBrains.Util;
using JetBrains.Util.Logging;
using JetBrains.Util.NamedPipes;

namespace JetBrains.ReSharperAutomationTools.ReSharperHost.MsClrProcessEnumerator.Worker
{
  public static class ProcessInfoUtil
  {
    public static readonly ILogger Log = Logger.GetLogger(typeof(ProcessInfoUtil));

    /// <summary>
    /// Compared case-insensitively with Process.ProcessName, so both the bare name and the .exe
    /// form are matched.
    /// </summary>
    private static readonly HashSet<string> DotnetExeNames = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase)
    {
      "dotnet", "dotnet.exe"
    };

    // Process IDs and corresponding command lines.
    private static readonly Key<Dictionary<int, string>> ProcessToCmdKey =
      new Key<Dictionary<int, string>>("ProcessToCmdKey");

    // Windows only, get possible dotnet processes with diagnostic pipe
    private static readonly Key<HashSet<int>> PossibleDotNetProcessIdsKey = new Key<HashSet<int>>("PossibleDotNetProcessIdsKey");

    /// <summary>
    /// Used only on macOS; the caller treats a positive return as the number of path bytes written
    /// into the buffer.
    /// </summary>
    [DllImport("libproc", EntryPoint = "proc_pidpath", SetLastError = true)]
    private static extern unsafe int proc_pidpath(int pid, byte* buffer, uint bufferSize);

    /// <summary>
    /// Fills the cache up front so the snapshots are taken before any per-process calls. The
    /// per-platform getters use the same keys and factories, so skipping this only delays that
    /// work. Linux and other platforms get an empty holder, because Linux data is read from /proc
    /// per process.
    /// </summary>
    public static IUserDataHolder InitUserDataHolder()
    {
      var userDataHolder = new UserDataHolder();
      switch (PlatformUtil.RuntimePlatform)
      {
        case PlatformUtil.Platform.Windows:
          userDataHolder.GetOrCreateDataNoLock(PossibleDotNetProcessIdsKey, GetDotNetProcessesFromDiagnosticPipes_Windows);
          userDataHolder.GetOrCreateDataNoLock(ProcessToCmdKey, GetCmdLineForAllProcesses_Windows);
          break;
        case PlatformUtil.Platform.MacOsX:
          userDataHolder.GetOrCreateDataNoLock(ProcessToCmdKey, GetCmdLineForAllProcesses_MacOs);
          break;
      }
      return userDataHolder;
    }
        
    /// <summary>
    /// Returns null for unsupported platforms, and also when an exception escapes a platform
    /// method. alternativeRuntimesEnumerator is only consulted on Windows.
    /// </summary>
    [CanBeNull]
    public static RdProcessInfoBase GetProcessInfo([NotNull] Process process, [NotNull] IUserDataHolder userDataHolder, [NotNull] Func<int, List<string>> alternativeRuntimesEnumerator)
    {
      try
      {
        switch (PlatformUtil.RuntimePlatform)
        {
          case PlatformUtil.Platform.Windows:
            return GetWindowsProcessInfo(process, userDataHolder, alternativeRuntimesEnumerator);
          case PlatformUtil.Platform.MacOsX:
            return GetMacOsProcessInfo(process, userDataHolder);
          case PlatformUtil.Platform.Linux:
            return GetLinuxProcessInfo(process);
          default:
            return null;
        }
      }
      catch (Exception e)
      {
        Log.Warn(e, $"Failed to get information of {process.Id}");
        return null;
      }
    }

    /// <summary>
    /// Because of the short-circuit OR, getProcessPath runs only when the name is not dotnet or
    /// dotnet.exe. The stopwatch cookie logs how long the check takes.
    /// </summary>
    private static bool IsGenericCoreClrProcess([NotNull] Process process,
      [NotNull] Func<Process, string> getProcessPath)
    {
      using var cookie = Log.StopwatchCookie();
      return DotnetExeNames.Contains(process.ProcessName)
             || IsSelfContainedCoreClrProcess(getProcessPath(process));
    }

    /// <summary>
    /// The extension is lowercased first, so "App.EXE" and "lib.Dll" both count.
    /// </summary>
    private static bool IsAssemblyExtension([NotNull] FileSystemPath executablePath)
    {
      var ext = executablePath.ExtensionNoDot.ToLowerInvariant();
      return ext == "dll" || ext == "exe";
    }

    /// <summary>
    /// For C:\app\MyApp.exe it probes C:\app\MyApp.deps.json, and for /opt/app/MyApp it probes
    /// /opt/app/MyApp.deps.json; it also probes coreclr.dll in the same folder. A null or
    /// unparsable path gives an empty path and false, and any exception also yields false.
    /// </summary>
    private static bool IsSelfContainedCoreClrProcess([CanBeNull] string processFileName)
    {
      try
      {
        var executablePath = FileSystemPath.TryParse(processFileName);
        if (executablePath.IsEmpty)
          return false;
        var depsJsonPath = IsAssemblyExtension(executablePath)
                              // xxx.exe or xxx.dll having xxx.deps.json
                              ? executablePath.ChangeExtension("deps.json")
                              // xxx having xxx.deps.json
                              : executablePath.AddSuffix(".deps.json");
        var coreClrPath = executablePath.Parent / "coreclr.dll";

        // the first condition is for .net core 2.1 cross-platform apphosts and self contained
        // the second condition is for .net core 2.1 framework-dependent apphosts and self contained
        // in case of framework-dependent apphost, also the global var DOTNET_ROOT is not set
        return depsJsonPath.IsValidAndExistFile() || coreClrPath.IsValidAndExistFile();
      }
      catch (Exception ex)
      {
        Log.Trace("Failed to check if with path " + processFileName + " is self contained .net core", ex);
        return false;
      }
    }

    /// <summary>
    /// Needs no cache, since the command line and executable path are read from /proc each time.
    /// </summary>
    public static RdProcessInfoBase GetLinuxProcessInfo(Process process)
    {
      var cmdLine = GetProcessCommandLine_Linux(process);
      var runtimes = new List<ProcessRuntimeInformation>();
      bool isDotNetProcess = IsGenericCoreClrProcess(process, GetProcessPath_Linux);
      if (isDotNetProcess)
      {
        runtimes.Add(new GenericCoreClrRuntime());
      }

      return new GenericProcessInfo(cmdLine, runtimes, process.Id, process.ProcessName);
    }

    /// <summary>
    /// Takes the last space-separated field of the first line of /proc/{pid}/maps as the executable
    /// path; in the example line that is /usr/bin/cat. An empty maps file gives an empty string.
    /// </summary>
    private static string GetProcessPath_Linux([NotNull] Process process)
    {
      try
      {
        var lines = File.ReadAllLines($"/proc/{process.Id}/maps");
        if (lines.IsEmpty())
          return string.Empty;
        var splits = lines[0].Split(' '); // e.g. 71187e00d000-71187e00f000 r-xp 00000000 103:02 23728697 /usr/bin/cat
        if (splits.IsEmpty())
          return string.Empty;
        return splits.Last();
      }
      // exception may happen for another user's process
      catch (Exception x) when (x is IOException or UnauthorizedAccessException)
      {
        Log.Warn($"Failed to get memory maps of process {process}", x);
        return string.Empty;
      }
    }

    private static string GetProcessCommandLine_Linux([NotNull]Process process)
    {
      try
      {
        // /proc cmdline separates arguments with NUL characters, so "a\0b\0" becomes "a b ". Only
        // IOException is caught here, so other exceptions reach GetProcessInfo's catch.
        return File.ReadAllText($"/proc/{process.Id}/cmdline").Replace('\0', ' ');
      }
      catch(IOException e)
      {
        Log.Warn($"Failed to get command line of process {process}", e);
        return string.Empty;
      }
    }

    public static RdProcessInfoBase GetMacOsProcessInfo(Process process, IUserDataHolder userDataHolder)
    {
      // Reuses the ps snapshot cached in the holder; a pid missing from it leaves cmdLine null,
      // which is reported as "".
      var pidToCmd = userDataHolder.GetOrCreateDataNoLock(ProcessToCmdKey, GetCmdLineForAllProcesses_MacOs);
      pidToCmd.TryGetValue(process.Id, out var cmdLine);
      var runtimes = new List<ProcessRuntimeInformation>();
      if (IsGenericCoreClrProcess(process, GetProcessPath_MacOs))
      {
        runtimes.Add(new GenericCoreClrRuntime());
      }
      return new GenericProcessInfo(cmdLine ?? "", runtimes, process.Id, process.ProcessName);
    }

    /// <summary>
    /// A negative pid is rejected before the native call. The path is read into a 4096-byte stack
    /// buffer and only the ret bytes are decoded as UTF-8. Win32Exception() picks up the last
    /// error, which SetLastError = true preserves.
    /// </summary>
    private static unsafe string GetProcessPath_MacOs([NotNull] Process process)
    {
      var pid = process.Id;
      if (pid < 0)
        throw new ArgumentOutOfRangeException(nameof(pid));
      const uint bufferSize = 4096;
      var buffer = stackalloc byte[(int)bufferSize];
      
      var ret = proc_pidpath(pid, buffer, bufferSize);
      if(ret > 0)
        return Encoding.UTF8.GetString(buffer, ret);
      Log.Warn(new Win32Exception(), $"Failed to get process path from process {process}");
      return string.Empty;
    }

    /// <summary>
    /// Runs sh -c "ps ax -o pid,args" with a one-second timeout, appending each stdout chunk to the
    /// builder. Any failure yields an empty map, and since that result is cached in the holder, it
    /// is not retried within the same pass.
    /// </summary>
    private static Dictionary<int, string> GetCmdLineForAllProcesses_MacOs()
    {
      using var cookie = Log.StopwatchCookie();
      try
      {
        var stringBuilder = new StringBuilder();
        var startInfo = new InvokeChildProcess.StartInfo(FileSystemPath.Parse("sh"))
        {
          Arguments = new CommandLineBuilderJet().AppendParameterWithQuoting("-c").AppendParameterWithQuoting("ps ax -o pid,args"),
          Timeout = TimeSpan.FromSeconds(1),
          Pipe = InvokeChildProcess.PipeStreams.Custom((chunk, _, _) => stringBuilder.Append(chunk))
        };
        InvokeChildProcess.InvokeCore(Lifetime.Eternal, startInfo, InvokeChildProcess.SyncAsync.Async).Wait();

        var output = stringBuilder.ToString();
        var lines = output.SplitByNewLine();
        var processCommand = new Dictionary<int, string>();
        // Starting at 1 skips the ps header row.
        for (var lineNumber = 1; lineNumber < lines.Length; ++lineNumber)
        {
          var procLine = lines[lineNumber].Trim();
          // Only the first space splits, so the stored value is the whole command line after the pid.
          var pidCmdLine = procLine.Split(new[] {' '}, 2);
          // Lines whose first token is not an integer are skipped; a repeated pid keeps its last
          // command line.
          if (!pidCmdLine.IsEmpty() && int.TryParse(pidCmdLine[0], out var pid))
          {
            var cmdLine = pidCmdLine.Length >= 2 ? pidCmdLine[1].Trim() : "";
            processCommand[pid] = cmdLine;
          }
        }

        return processCommand;
      }
      catch (Exception x)
      {
        Log.Warn(x, "Failed to get command line of processes");
        return new Dictionary<int, string>();
      }
    }

    /// <summary>
    /// Both snapshots come from the holder, so WMI and pipe enumeration run once per holder. A pid
    /// absent from the WMI map passes a null command line on.
    /// </summary>
    public static RdProcessInfoBase GetWindowsProcessInfo([NotNull] Process process, [NotNull] IUserDataHolder userDataHolder, [NotNull] Func<int,List<string>> alternativeRuntimesEnumerator)
    {
      var possibleDotNetPids = userDataHolder.GetOrCreateDataNoLock(PossibleDotNetProcessIdsKey, GetDotNetProcessesFromDiagnosticPipes_Windows);
      var pidToCmd = userDataHolder.GetOrCreateDataNoLock(ProcessToCmdKey, GetCmdLineForAllProcesses_Windows);
      pidToCmd.TryGetValue(process.Id, out var cmdLine);
      var isDotNetProcess = possibleDotNetPids.Contains(process.Id);
      return DoGetWindowsProcessInfo(process, cmdLine, isDotNetProcess, alternativeRuntimesEnumerator);
    }

    /// <summary>
    /// If OpenProcess fails, only an InaccessibleProcessInfo is returned. Otherwise it determines
    /// bitness, then runtimes, then the fallbacks, then the user. The finally block closes the
    /// handle on both return paths.
    /// </summary>
    private static unsafe RdProcessInfoBase DoGetWindowsProcessInfo(Process process, string commandLine, bool isDotNetProcess, Func<int, List<string>> alternativeRuntimesEnumerator)
    {
      var platform = PlatformKind.Unknown;
      var pid = process.Id;
      void* processHandle = null;
      try
      {
        // SYNCHRONIZE | PROCESS_QUERY_INFORMATION | PROCESS_DUP_HANDLE | PROCESS_VM_READ
        const uint desiredAccess = 0x00100000u | 0x0400u | 0x0040u | 0x0010u;
        processHandle = Kernel32Dll.OpenProcess(desiredAccess, 0, (uint)pid);
        var runtimes = new List<ProcessRuntimeInformation>();

        // https://docs.microsoft.com/en-us/windows/win32/api/psapi/nf-psapi-getmodulefilenameexw
        // https://docs.microsoft.com/en-us/windows/win32/api/winternl/nf-winternl-ntqueryinformationprocess

        if (processHandle != null)
        {
          // Get platform
          try
          {
            // If the bitness query throws, platform stays Unknown, which later skips CLR
            // enumeration.
            platform = ProcessUtil.Is64BitProcess(processHandle) ? PlatformKind.X64 : PlatformKind.X86;
          }
          catch (Exception)
          {
            Log.Trace($"Can't detect platform of process {pid}");
          }

          // Get runtimes
          if (platform == PlatformKind.X64 && Environment.Is64BitProcess || platform == PlatformKind.X86 && !Environment.Is64BitProcess)
          {
            // Get runtime with clr instance (64bit / 64bit, 32bit / 32bit)
            try
            {
              var versions = CorDebugFactory.GetProcessLoadedRuntimeVersions(processHandle, (uint) pid);
              runtimes.AddRange(versions.Select(version => new DesktopClrRuntime(version)));
            }
            catch (Exception)
            {
              Log.Trace($"Can't detect runtimes of process {pid}");
            }
          }
          else
          {
            // Get runtime from alternative enumerator (first detected) (64bit / 32bit, 32bit / 64bit)
            if (platform != PlatformKind.Unknown)
            {
              try
              {
                // Used for cross-bitness targets; its result is a list of version strings that are
                // wrapped in DesktopClrRuntime objects.
                var versions = alternativeRuntimesEnumerator(pid);
                runtimes.AddRange(versions.Select(version => new DesktopClrRuntime(version)));
              }
              catch (Exception e)
              {
                Log.Warn(e, $"Can't detect runtimes of process {pid} via alternative enumerator");
              }
            }
            else
            {
              Log.Verbose("Ignoring CLRs enumeration for process with unknown platform kind");
            }
          }

          
          // Fallbacks apply only when no desktop CLR was found, and at most one is chosen, in this
          // order. For example, a pid with a dotnet-diagnostic pipe gets GenericCoreClrRuntime
          // without its module path being checked. Otherwise the main module path is tested as an
          // apphost or self-contained app, and finally the command line is tested for UWP.
          if (runtimes.Count == 0)
          {
            if (isDotNetProcess)
            {
              runtimes.Add(new GenericCoreClrRuntime());
            }
            else if (IsGenericCoreClrProcess(process,
                       p => ProcessEx.TryGetMainModuleName(processHandle)))
            {
              runtimes.Add(new GenericCoreClrRuntime());
            }
            else if (IsUWPApp(process, commandLine))
            {
              runtimes.Add(new UwpCoreClrRuntime());
            }
          }

          // Get user
          var user = GetProcessUser(processHandle);

          // user is "" when the token lookup failed.
          return new WindowsProcessInfo(process.MainWindowTitle, user, platform, commandLine, runtimes, pid, process.ProcessName);
        }

        return new InaccessibleProcessInfo(pid, process.ProcessName);
      }
      finally
      {
        if (processHandle != null)
          Kernel32Dll.CloseHandle(processHandle);
      }
    }

    /// <summary>
    /// True only when "-ServerName:" appears somewhere in the command line.
    /// </summary>
    private static bool IsUWPApp(Process process, string commandLine)
    {
      // A command line that is null, which WMI reports for inaccessible processes, is no UWP app's.
      return commandLine?.Contains("-ServerName:") == true;
    }

    /// <summary>
    /// Opens the process token for query and reads its account name through WindowsIdentity. Any
    /// exception yields "", and the token handle is closed in finally whenever one was obtained.
    /// </summary>
    private static unsafe string GetProcessUser(void* hProcess)
    {
      void* hToken = null;
      try
      {
        Advapi32Dll.OpenProcessToken(hProcess, (uint) TokenAccess.TOKEN_QUERY, &hToken);
        using var windowsIdentity = new WindowsIdentity((IntPtr)hToken);
        return windowsIdentity.Name;
      }
      catch (Exception ex)
      {
        Log.Trace("Failed to get the user of process", ex);
        return "";
      }
      finally
      {
        if (hToken != null)
          Kernel32Dll.CloseHandle(hToken);
      }
    }

    /// <summary>
    /// Lists named pipes matching dotnet-diagnostic-* and collects the pid embedded in each name.
    /// On any failure it returns an empty set, so no process is then marked .NET by this route.
    /// </summary>
    private static HashSet<int> GetDotNetProcessesFromDiagnosticPipes_Windows()
    {
      return Log.DoCalculation("GetDotNetProcessesFromDiagnosticPipes", () =>
      {
        try
        {
          var processesWithDiagPipe = new HashSet<int>();
          var namedPipeNames = NamedPipeUtils.GetNamedPipeNames("dotnet-diagnostic-*");
          foreach (var pipeName in namedPipeNames)
          {
            var parts = pipeName.Split(new[] { '-' }, 3); // dotnet-diagnostic-{pid}
            // With a split limit of 3, "dotnet-diagnostic-1234" gives "1234". A name like
            // "dotnet-diagnostic-1234-x" leaves "1234-x" as the third part, which
            // NumberStyles.None rejects, so that pipe is skipped.
            if (parts.Length >= 3 && int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out var pid))
            {
              processesWithDiagPipe.Add(pid);
            }
          }

          // The count logged is every matching pipe, which can exceed the number of pids added.
          Log.Info($"{namedPipeNames.Count} diagnostic pipes found");
          return processesWithDiagPipe;
        }
        catch (Exception e)
        {
          Log.Error(e, $"Couldn't collect possible .NET processes from diagnostic pipes");
          return new HashSet<int>();
        }
      });
    }

    /// <summary>
    /// Queries WMI Win32_Process once for every pid and its command line. An object that fails to
    /// read is logged and skipped, so the map may be partial.
    /// </summary>
    public static Dictionary<int, string> GetCmdLineForAllProcesses_Windows()
    {
      var pidToCmd = new Dictionary<int, string>();
      using (var searcher = new ManagementObjectSearcher("SELECT ProcessId, CommandLine FROM Win32_Process"))
      using (var results = searcher.Get())
      {
        foreach (var managementObject in results.Cast<ManagementBaseObject>())
        {
          try
          {
            // WMI returns ProcessId as an unsigned 32-bit value boxed as uint, so it must be
            // unboxed as uint before the int conversion. CommandLine may be null and is stored as
            // null.
            var pid = (int) (uint) managementObject["ProcessId"];
            var commandLine = (string) managementObject["CommandLine"];
            pidToCmd[pid] = commandLine;
          }
          catch (Exception e)
          {
            Log.Warn("Failed to get command lines via WMI", e);
          }
        }
      }

      return pidToCmd;
    }
  }
}
