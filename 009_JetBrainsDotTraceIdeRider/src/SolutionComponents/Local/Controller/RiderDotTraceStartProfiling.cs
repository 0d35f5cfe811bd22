/*
 * Handles run-and-profile requests from the frontend by turning each one into a profile
 * configuration and handing it to the session launcher. Three inputs choose the kind of launch
 * argument: the runtime the host reports when the request arrives, the project properties and the
 * target path. The configuration manager wraps that argument into a configuration. The request's
 * environment variables are then written into the configuration's core options before the session
 * starts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.DotTrace.Ide.Core.Common.Interfaces;
using JetBrains.Lifetimes;
using JetBrains.Profiler;
using JetBrains.Profiler.Configuration;
using JetBrains.Profiler.Configuration.Argument;
using JetBrains.Profiler.Host;
using JetBrains.Profiler.Windows;
using JetBrains.Profiler.Windows.Argument;
using JetBrains.Profiler.Windows.Argument.Utils;
using JetBrains.Profiler.Windows.Options;
using JetBrains.Profiler.Windows.Shared;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Host.Features.Toolset;
using JetBrains.Rider.Model;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.DotTrace.Ide.Rider.SolutionComponents.Local.Controller
{
  [SolutionComponent]
  public class RiderDotTraceStartProfiling
  {
    private readonly IProfileConfigurationManager myConfigurationManager;
    private readonly IRiderSolutionToolset myRiderSolutionToolset;
    private readonly ILogger myLogger = Logger.GetLogger<RiderDotTraceStartProfiling>();

    public RiderDotTraceStartProfiling(Lifetime lifetime, RiderDotTraceHost host, RiderSessionLauncher sessionLauncher,
      IProfileConfigurationManager configurationManager, IRiderSolutionToolset riderSolutionToolset)
    {
      myConfigurationManager = configurationManager;
      myRiderSolutionToolset = riderSolutionToolset;
      host.RdHost.ProfileRequest.Advise(lifetime, request =>
      {
        // Read when each request arrives, so a change in the reported runtime between requests is
        // picked up.
        OsAndRuntime osAndRuntime = host.RdHost.OsAndRuntime.Value;
        myLogger.Info("{0}, osAndRuntime {1}", request, osAndRuntime);
        var configuration = BuildConfiguration(request, osAndRuntime);
        sessionLauncher.StartNewSession(configuration, host);
      });
    }

    private ProfileConfiguration BuildConfiguration(DotTraceProfileRequest request, [NotNull] OsAndRuntime osAndRuntime)
    {
      // Both paths are passed through FileSystemPath, and the argument receives them as it prints
      // them.
      var path = FileSystemPath.Parse(request.Path).ToString();
      var workDir = FileSystemPath.Parse(request.WorkDir).ToString();
      IArgument argument = CreateArgument(request.ProjectProperties, osAndRuntime.Runtime, request.Arguments,
        request.UseExternalConsole, workDir, path);
      var configuration = myConfigurationManager.BuildProfileConfiguration(ConfigurationSource.Source, null,
        IdeProfilingConfiguration.Create(argument));

      // Runs after the manager has built the configuration, because it overwrites the core
      // options' environment list.
      AddEnvironmentVariables(configuration, request.EnvironmentVariables);

      // The XML dumps are built only when trace logging is enabled, and the argument may be null
      // here.
      if (myLogger.IsTraceEnabled())
      {
        if (argument != null)
          myLogger.Trace("ArgumentXML: {0}", argument.ToXmlString());
        myLogger.Trace("ConfigurationXML: {0}", configuration.ToXmlString());
      }

      return configuration;
    }

    /// <summary>
    /// Keeps the existing core options when they are a CoreOptions and otherwise puts a new one in
    /// their place. Its extra environment variables are replaced by exactly the requested ones, so
    /// an empty request clears them.
    /// </summary>
    private static void AddEnvironmentVariables(ProfileConfiguration configuration, IEnumerable<EnvironmentVariable> requestEnvironmentVariables)
    {
      var coreOptions = configuration.CoreOptions as CoreOptions ?? new CoreOptions();
      coreOptions.AdditionalEnvironmentVariables = requestEnvironmentVariables
        .Select(pair => new KeyValueItem
        {
          Key = pair.Key,
          Value = pair.Value
        })
        .ToArray();

      configuration.CoreOptions = coreOptions;
    }

    /// <summary>
    /// Picks the launch argument in a fixed order: Mono and Unity runtimes first, then the project
    /// kind, then a .dll target, and a standalone executable last. Returns null only when an IIS
    /// Express command line yields no executable command line.
    /// </summary>
    [CanBeNull]
    private IArgument CreateArgument([CanBeNull] ProjectProperties projectProperties, Runtime runtime,
      string arguments, bool useExternalConsole, string workDir, string exePath)
    {
      if (runtime == Runtime.Mono)
      {
        return new MonoArgument
        {
          Arguments = arguments,
          WorkingDirectory = workDir,
          FileName = exePath,
          UseExternalConsole = useExternalConsole,
          MonoRuntimePath = myRiderSolutionToolset?.GetMonoRuntime()?.ExePath?.ToString()
        };
      }

      if (runtime == Runtime.Unity)
      {
        return new UnityArgument
        {
          Arguments = arguments,
          WorkingDirectory = workDir,
          FileName = exePath,
          UseExternalConsole = useExternalConsole,
          MonoRuntimePath = myRiderSolutionToolset?.GetMonoRuntime()?.ExePath?.ToString()
        };
      }

      // Launching a browser is allowed only on Windows, whatever the project asks for.
      var isWindows = PlatformUtil.RuntimePlatform == PlatformUtil.Platform.Windows;
      if (projectProperties != null )
      {
        switch (projectProperties.RunnableProjectKind)
        {
          case RunnableProjectKind.NetSdkExe:
          {
            if (IsNetCoreApp(exePath, projectProperties))
            {
              return new CoreClrArgument
              {
                Arguments = arguments,
                WorkingDirectory = workDir,
                FileName = exePath,
                UseExternalConsole = useExternalConsole,
                RunBrowser = isWindows && projectProperties.RunBrowser,
                RunBrowserArgument = IISConfigurationBuilderUtil.GetBrowserArgument(projectProperties.Url),
                DotNetExecutable = myRiderSolutionToolset?.GetDotNetCoreToolset()?.Cli.ExePath?.FullPath
              };
            }

              // An SDK project that is not a .NET Core app falls through to the checks after the
              // switch. With no .dll path, it ends as a standalone argument.
              break;
          }
          case RunnableProjectKind.WindowsWebConsoleDOTNET:
          {
            // Splits the arguments into a standalone executable path and an executable command
            // line. Without the command line no argument is built, and null is returned.
            IISConfigurationBuilderUtil.ParseCommandLine_IISExpress(arguments, out var standaloneExePath, out var executableCommandLine);
            if (executableCommandLine == null)
              return null;

            return IISConfigurationBuilderUtil.MakeIISExpressArgument(exePath, standaloneExePath, executableCommandLine,
                projectProperties.Url, isWindows && projectProperties.RunBrowser);
          }
        }
      }

      // Reached when there are no project properties, when the project is of another kind, or
      // after the SDK case fell through. A .dll target is run through the dotnet CLI from the
      // solution toolset.
      if (ExePathIsDll(exePath))
      {
        return new CoreClrArgument
        {
          Arguments = arguments,
          WorkingDirectory = workDir,
          FileName = exePath,
          UseExternalConsole = useExternalConsole,
          DotNetExecutable = myRiderSolutionToolset?.GetDotNetCoreToolset()?.Cli.ExePath?.FullPath
        };
      }
      return new StandaloneArgument
      {
        Arguments = arguments,
        WorkingDirectory = workDir,
        FileName = exePath,
        UseExternalConsole = useExternalConsole,
      };
    }

    /// <summary>
    /// True for a .dll target, or for a target framework containing netcoreapp in any case.
    /// "NETCOREAPP3.1" lowers to "netcoreapp3.1" and matches, while "net5.0" matches only with a
    /// .dll path.
    /// </summary>
    private static bool IsNetCoreApp(string exePath, ProjectProperties projectProperties)
    {
      return ExePathIsDll(exePath) ||
        projectProperties.TargetFramework.ToLower(CultureInfo.InvariantCulture).Contains("netcoreapp");
    }

    /// <summary>
    /// The check is case-sensitive, so "App.DLL" is not treated as a .dll.
    /// </summary>
    private static bool ExePathIsDll(string exePath) => exePath.EndsWith(".dll");
  }
}
