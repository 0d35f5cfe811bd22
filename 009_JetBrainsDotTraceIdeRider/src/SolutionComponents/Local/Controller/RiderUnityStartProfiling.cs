/*
 * Handles requests to profile a Unity project, which needs the Unity Editor to be started under
 * the profiler. A request is first checked against the reported Unity version. If it carries the
 * pid of a running editor, it only records that editor's executable path and asks the user to
 * close the editor. A later request without a pid launches the recorded path, or the request's
 * heuristic path when none was recorded. If the given pid has no running process, profiling starts
 * at once from the heuristic path.
 */
using System;
using System.Diagnostics;
using JetBrains.Annotations;
using JetBrains.DotTrace.Ide.Core.Common.Interfaces;
using JetBrains.Lifetimes;
using JetBrains.Profiler;
using JetBrains.Profiler.Configuration;
using JetBrains.Profiler.Configuration.Argument;
using JetBrains.Profiler.Windows.Argument;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Host.Features.Toolset;
using JetBrains.Rider.Model;
using JetBrains.Util;
using JetBrains.Util.Logging;

namespace JetBrains.DotTrace.Ide.Rider.SolutionComponents.Local.Controller
{
  [SolutionComponent]
  public class RiderUnityStartProfiling
  {
    private const string Caption = "Profile Unity Project";

    private const string CloseEditorText =
      "The profiler is not attached to the Unity Editor. To profile your Unity project:\n" +
      "1. Save changes in the Unity Editor.\n" +
      "2. Close the Unity Editor.\n" +
      "3. In Rider, click the 'Profile' button. The Unity Editor will be restarted with the attached profiler.\n" +
      "4. After you finish profiling the project, we recommend that you restart the Unity Editor in order to detach the profiler.";

    private const string CantDetectUnityPathText =
      "Unable to detect the path to the Unity Editor. Please contact JetBrains Rider support";

    private const string UnityVersionIsNotSupported =
      "Unable to start profiling: Unity 2018.3 or later required";
    
    private const string UnityVersionIsUnknown =
      "Unable to determine Unity version. Profiling is supported only for Unity 2018.3 or later. Do you want to run profiling?";
    
    private readonly RiderDotTraceHost myHost;
    private readonly RiderSessionLauncher mySessionLauncher;
    private readonly IProfileConfigurationManager myConfigurationManager;
    /// <summary>
    /// Versions below 2018.3 are refused, while an unknown version is left to the user to decide.
    /// </summary>
    private readonly Version2 myMinimumSupportedVersion = new Version2(2018,3);
    /// <summary>
    /// Set from a running editor's pid and read by later requests that have no pid. Nothing here
    /// clears it, so it stays until a later request with a pid overwrites it.
    /// </summary>
    [CanBeNull] private string myPreviousRequestFilePath;
    
    private readonly ILogger myLogger = Logger.GetLogger<RiderUnityStartProfiling>();

    public RiderUnityStartProfiling(Lifetime lifetime, RiderDotTraceHost host, RiderSessionLauncher sessionLauncher,
      IProfileConfigurationManager configurationManager)
    {
      myHost = host;
      mySessionLauncher = sessionLauncher;
      myConfigurationManager = configurationManager;

      myHost.RdHost.UnityProfileRequest.Advise(lifetime, request =>
      {
        // "2018.2.5" parses to 2018.2 and is refused, and "2019.4.1f1" gives 2019.4 and passes. A
        // version with no dot throws.
        var currentVersion = ParseVersion(request.Version);
        if (currentVersion == null)
        {
          if (!MessageBox.ShowYesNo(UnityVersionIsUnknown, Caption)) 
            return;
        }
        else if (currentVersion < myMinimumSupportedVersion)
        {
          MessageBox.ShowError(UnityVersionIsNotSupported, Caption);
          return;
        }

        var pid = request.Pid;
        if (pid != null)
        {
          try
          {
            myPreviousRequestFilePath = GetUnityExePath(pid.Value);
          }
          catch (ArgumentException e)
          {
            myLogger.Info($"Process with pid {pid} is not running'");
            myLogger.LogExceptionSilently(e);
            //try to get it by heuristic, may be Unity projects is not opened on Rider side at this moment
            TryProfile(request.HeuristicPath, request.Arguments);
            return;
          }
          catch (Exception e)
          {
            myLogger.Info($"Couldn't get path by process pid: {pid}, will not save any path");
            myLogger.LogExceptionSilently(e);
          }

          MessageBox.ShowInfo(CloseEditorText, Caption);
          return;
        }

        //pid == null, then dialog was shown
        var path = !myPreviousRequestFilePath.IsNullOrEmpty() ? myPreviousRequestFilePath : request.HeuristicPath;
        TryProfile(path, request.Arguments);
      });
    }

    [CanBeNull]
    private static Version2 ParseVersion([CanBeNull] string version)
    {
      if (version == null) return null;
      var split = version.Split('.');
      // Only the first two parts are read, and each must parse as a uint or uint.Parse throws.
      if (split.Length < 2)
        throw new ApplicationException("Wrong unity version is received: " + version);
      return new Version2(uint.Parse(split[0]), uint.Parse(split[1]));
    }

    private string GetUnityExePath(int pid)
    {
      // The using declaration disposes the Process object when the method returns.
      using var process = Process.GetProcessById(pid);
      // StartInfo is known only for processes started by this instance, so the path is the main
      // module's.
      var path = process.MainModule.FileName;
      myLogger.Info("Unity editor process path: '" + path + "'");
      return path;
    }

    private void TryProfile(string path, string arguments)
    {
      
      // Only a null path is reported to the user; any other path is launched as given.
      if (path != null)
      {
        myLogger.Info("Starting profiler, path:'{0}', arguments:'{1}'", path,
          arguments);
        mySessionLauncher.StartNewSession(BuildConfiguration(path, arguments), myHost);
      }
      else
      {
        MessageBox.ShowError(CantDetectUnityPathText, Caption);
      }
    }

    private ProfileConfiguration BuildConfiguration(string path, string arguments)
    {
      var exePath = FileSystemPath.Parse(path).ToString();
      
      // The Unity argument gets no working directory or console setting, unlike the runs built in
      // RiderDotTraceStartProfiling.
      var argument = CreateArgument(arguments, exePath);
      var configuration = myConfigurationManager.BuildProfileConfiguration(ConfigurationSource.Source, null,
        IdeProfilingConfiguration.Create(argument));
      if (myLogger.IsTraceEnabled())
      {
        if (argument != null)
          myLogger.Trace("ArgumentXML: {0}", argument.ToXmlString());
        myLogger.Trace("ConfigurationXML: {0}", configuration.ToXmlString());
      }

      return configuration;
    }

    [CanBeNull]
    private static IArgument CreateArgument(string arguments, string exePath)
    {
      return new UnityArgument
      {
        Arguments = arguments,
        FileName = exePath,
      };
    }
  }
}
