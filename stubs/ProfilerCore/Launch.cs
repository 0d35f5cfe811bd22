// Stand-in for the profiler core's launch side: argument kinds, core options, hosts with their profilable processes, and the launcher (JetBrains.Profiler.*)
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using JetBrains.Application;
using JetBrains.Lifetimes;
using JetBrains.Profiler.Configuration;
using JetBrains.Profiler.Configuration.Argument;
using JetBrains.Profiler.Configuration.HostParameters;
using JetBrains.ProfilingInstance;
using JetBrains.Util;

namespace JetBrains.Profiler
{
  public enum RuntimeType
  {
    DesktopClr,
    CoreClr,
    Mono
  }
}

namespace JetBrains.Profiler.Windows.Argument
{
  public abstract class RunArgument : IArgument
  {
    public abstract string Kind { get; }
    public string FileName { get; set; }
    public string Arguments { get; set; }
    public string WorkingDirectory { get; set; }
    public bool UseExternalConsole { get; set; }
  }

  public class StandaloneArgument : RunArgument
  {
    public override string Kind => "StandaloneApp";
  }

  public class CoreClrArgument : RunArgument
  {
    public override string Kind => "CoreClr";
    public bool RunBrowser { get; set; }
    public string RunBrowserArgument { get; set; }
    public string DotNetExecutable { get; set; }
  }

  public class MonoArgument : RunArgument
  {
    public override string Kind => "Mono";
    public string MonoRuntimePath { get; set; }
  }

  public class UnityArgument : RunArgument
  {
    public override string Kind => "Unity";
    public string MonoRuntimePath { get; set; }
  }

  public class IISExpressArgument : IArgument
  {
    public string Kind => "IISExpressApp";
    public string IISExpressPath { get; set; }
    public string SitePath { get; set; }
    public string CommandLine { get; set; }
    public string Url { get; set; }
    public bool RunBrowser { get; set; }
  }

  public class AttachArgument : IArgument
  {
    public string Kind => "Attach";
    public int ProcessId { get; set; }
    public RuntimeType RuntimeType { get; set; }
    public Version RuntimeVersion { get; set; }
    public string DisplayName { get; set; }
  }
}

namespace JetBrains.Profiler.Windows.Argument.Utils
{
  using JetBrains.Profiler.Windows.Argument;

  public static class IISConfigurationBuilderUtil
  {
    public static string GetBrowserArgument(string url) => string.IsNullOrEmpty(url) ? null : url;

    /// <summary>
    /// Splits IIS Express arguments into the server's path (the first, possibly quoted, word) and the command line after it; no command line gives null.
    /// </summary>
    public static void ParseCommandLine_IISExpress(string arguments, out string standaloneExePath, out string executableCommandLine)
    {
      var match = Regex.Match(arguments ?? "", @"^\s*(""(?<exe>[^""]*)""|(?<exe>\S+))\s*(?<rest>.*)$");
      standaloneExePath = match.Success ? match.Groups["exe"].Value : null;
      executableCommandLine = match.Success && match.Groups["rest"].Value.Length > 0 ? match.Groups["rest"].Value : null;
    }

    public static IArgument MakeIISExpressArgument(string sitePath, string iisExpressPath, string commandLine, string url, bool runBrowser) =>
      new IISExpressArgument {SitePath = sitePath, IISExpressPath = iisExpressPath, CommandLine = commandLine, Url = url, RunBrowser = runBrowser};
  }
}

namespace JetBrains.Profiler.Windows.Shared
{
  public class KeyValueItem
  {
    public string Key { get; set; }
    public string Value { get; set; }
  }
}

namespace JetBrains.Profiler.Windows.Options
{
  using JetBrains.Profiler.Windows.Shared;

  public class CoreOptions
  {
    public KeyValueItem[] AdditionalEnvironmentVariables { get; set; }
  }
}

namespace JetBrains.Profiler.Configuration.HostParameters
{
  public abstract class HostParameters
  {
  }
}

namespace JetBrains.Profiler.Windows.HostParameters
{
  public class LocalHostParameters : Configuration.HostParameters.HostParameters
  {
  }
}

namespace JetBrains.Profiler.Host
{
  public class RuntimeInfo
  {
    public RuntimeInfo(RuntimeType type, Version version)
    {
      Type = type;
      Version = version;
    }

    public RuntimeType Type { get; }
    public Version Version { get; }
  }

  public class UserInfo
  {
    public string Name { get; set; }
  }

  public class ProcessInfo
  {
    public int ProcessId { get; set; }
    public string Name { get; set; }
    public string CommandLine { get; set; }
    public IList<RuntimeInfo> Runtimes { get; set; } = new List<RuntimeInfo>();
    public UserInfo UserInfo { get; set; }
  }

  public interface IHost
  {
    IEnumerable<ProcessInfo> GetProcessesToAttach();
  }

  public interface IHostManager
  {
    IList<IHost> Hosts { get; }
  }

  [ShellComponent]
  public class HostManager : IHostManager
  {
    public IList<IHost> Hosts { get; } = new List<IHost>();
  }

  /// <summary>
  /// This machine: its processes that run a .NET runtime the profiler can attach to, found from the runtime libraries each process has loaded.
  /// </summary>
  public class LocalHost : IHost
  {
    private static readonly Regex ourCoreClr = new Regex(@"Microsoft\.NETCore\.App/(?<version>\d+\.\d+\.\d+)[^/]*/libcoreclr\.so$");
    private static readonly Regex ourMono = new Regex(@"/libmonosgen-2\.0\.so|/bin/mono(-sgen)?$");

    public IEnumerable<ProcessInfo> GetProcessesToAttach()
    {
      foreach (var process in Process.GetProcesses())
      {
        var runtimes = ReadRuntimes(process.Id);
        if (runtimes.Count == 0)
          continue;
        yield return new ProcessInfo
        {
          ProcessId = process.Id,
          Name = process.ProcessName,
          CommandLine = ReadText($"/proc/{process.Id}/cmdline")?.Replace('\0', ' ').Trim(),
          Runtimes = runtimes,
          UserInfo = new UserInfo {Name = Environment.UserName}
        };
      }
    }

    private static IList<RuntimeInfo> ReadRuntimes(int processId)
    {
      var maps = ReadText($"/proc/{processId}/maps");
      if (maps == null)
        return new List<RuntimeInfo>();
      var runtimes = new List<RuntimeInfo>();
      foreach (var line in maps.SplitByNewLine())
      {
        var coreClr = ourCoreClr.Match(line);
        if (coreClr.Success)
          runtimes.Add(new RuntimeInfo(RuntimeType.CoreClr, Version.Parse(coreClr.Groups["version"].Value)));
        else if (ourMono.IsMatch(line))
          runtimes.Add(new RuntimeInfo(RuntimeType.Mono, null));
      }
      return runtimes.GroupBy(r => r.Type).Select(g => g.First()).ToList();
    }

    private static string ReadText(string path)
    {
      try
      {
        return File.ReadAllText(path);
      }
      catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
      {
        return null;
      }
    }
  }

  public static class HostUtil
  {
    public static IHost CreateHost(HostParameters parameters, Lifetime lifetime, IHostManager hostManager)
    {
      var host = new LocalHost();
      lifetime.AddBracket(() => hostManager.Hosts.Add(host), () => hostManager.Hosts.Remove(host));
      return host;
    }
  }
}

namespace JetBrains.Profiler.UiExtensions
{
  using JetBrains.Profiler.Host;

  public static class ProcessInfoEx
  {
    public static string GetPresentableName(this ProcessInfo process) => process.Name;
  }
}

namespace JetBrains.Profiler.Launcher
{
  /// <summary>
  /// Starts profiling with a configuration; the profiler's results arrive through the handler that was given with it.
  /// </summary>
  [ShellComponent]
  public class ProfilerLauncher
  {
    public List<Pair<ProfileConfiguration, IProfilerResultsHandler>> Launched { get; } = new List<Pair<ProfileConfiguration, IProfilerResultsHandler>>();

    public void Launch(ProfileConfiguration configuration, IProfilerResultsHandler handler)
    {
      lock (Launched)
        Launched.Add(Pair.Of(configuration, handler));
    }
  }
}
