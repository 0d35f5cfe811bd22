/*
 * Exercises the profiler IDE host from outside. Each test opens a solution in a Shell, fires a
 * request on the host model, and reads back what ProfilerLauncher recorded. Each launch
 * configuration is read as XML so its attributes can be checked. Launched holds pairs: First is
 * the configuration and Second is the results handler, and the session test drives that handler by
 * hand with core events. The class sits in the MessageBox xunit collection, so its tests run apart
 * from others that read or set the static MessageBox answers and shown texts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using JetBrains.Application.Components;
using JetBrains.Core;
using JetBrains.DotTrace.Ide.Rider.SolutionComponents.Local;
using JetBrains.Profiler.Host;
using JetBrains.Profiler.Identities;
using JetBrains.Profiler.Launcher;
using JetBrains.Profiler.ProfilingSessions.ShellComponents.Sessions;
using JetBrains.ProjectModel;
using JetBrains.Rider.Model;
using JetBrains.Util;
using Tests.ProfilingSessions;
using Xunit;

namespace Tests.ProfilerIdePlugin
{
  [Collection(nameof(MessageBox))]
  public class StartProfilingTests
  {
    /// <summary>
    /// Opens a fixed solution with no projects as a child container of the shell. Returns the host
    /// model that RiderDotTraceHost exposes, on which tests fire requests; the solution container
    /// comes back through the out parameter.
    /// </summary>
    internal static DotTraceHost OpenSolution(Shell shell, out ComponentContainer solution)
    {
      solution = shell.OpenSolution(new Solution(FileSystemPath.Parse("/work/A.sln"), new IProject[0]));
      return solution.GetComponent<RiderDotTraceHost>().RdHost;
    }

    /// <summary>
    /// Takes the configuration of the latest launch as an XML element, or null when nothing has
    /// been launched yet. Tests read its Kind attribute and its child argument elements.
    /// </summary>
    private static XmlElement Launched(Shell shell) =>
      shell.Get<ProfilerLauncher>().Launched.Select(l => l.First.ToXmlDocument().DocumentElement).LastOrDefault();

    /// <summary>
    /// Each row pairs a runtime and an optional project kind with the run Kind and argument element
    /// the launch must hold. For example, DotNetCore with NetSdkExe and path /app/App gives
    /// CoreClr, while the same pair with /app/App.exe gives StandaloneApp, so the path takes part
    /// in choosing the kind.
    /// </summary>
    [Theory]
    [InlineData(Runtime.DotNetFramework, null, "/app/App.exe", "StandaloneApp", "StandaloneArgument")]
    [InlineData(Runtime.DotNetCore, RunnableProjectKind.NetSdkExe, "/app/App", "CoreClr", "CoreClrArgument")]
    [InlineData(Runtime.DotNetCore, null, "/app/App.dll", "CoreClr", "CoreClrArgument")]
    [InlineData(Runtime.DotNetCore, RunnableProjectKind.NetSdkExe, "/app/App.exe", "StandaloneApp", "StandaloneArgument")]
    [InlineData(Runtime.Mono, RunnableProjectKind.NetSdkExe, "/app/App.dll", "Mono", "MonoArgument")]
    [InlineData(Runtime.Unity, null, "/app/Game.exe", "Unity", "UnityArgument")]
    [InlineData(Runtime.DotNetFramework, RunnableProjectKind.WindowsWebConsoleDOTNET, "/app/Site", "IISExpressApp", "IISExpressArgument")]
    public void AProfileRequestLaunchesTheArgumentOfItsKind(Runtime runtime, RunnableProjectKind? projectKind, string path, string kind, string argument)
    {
      using var shell = Shell.WithStore(Shell.NewFolder(), Shell.NewFolder());
      var host = OpenSolution(shell, out _);
      host.OsAndRuntime.Value = new OsAndRuntime(runtime);
      // Project properties exist only when a project kind is given; a path ending in App gets
      // target framework netcoreapp3.1, any other path gets net48.
      var properties = projectKind == null ? null : new ProjectProperties {RunnableProjectKind = projectKind.Value, TargetFramework = path.EndsWith("App") ? "netcoreapp3.1" : "net48", Url = "http://localhost:5000"};
      // The quoted iisexpress path before the site switch lets the IIS Express row check that
      // Arguments is split into IISExpressPath and CommandLine; every other row expects Arguments
      // passed through unchanged.
      var request = new DotTraceProfileRequest {Path = path, WorkDir = "/app", Arguments = "\"C:/iis/iisexpress.exe\" /site:Site", UseExternalConsole = true, ProjectProperties = properties};
      request.EnvironmentVariables.Add(new EnvironmentVariable("MODE", "test"));

      host.ProfileRequest.Fire(request);

      var run = Launched(shell);
      Assert.Equal(kind, run.GetAttribute("Kind"));
      var launched = (XmlElement) run.SelectSingleNode(argument);
      // The IIS Express argument carries a site path instead of a file name, working directory and
      // console flag, so it is checked by its own attributes.
      if (kind == "IISExpressApp")
      {
        Assert.Equal("C:/iis/iisexpress.exe", launched.GetAttribute("IISExpressPath"));
        Assert.Equal("/site:Site", launched.GetAttribute("CommandLine"));
        Assert.Equal("/app/Site", launched.GetAttribute("SitePath"));
      }
      else
      {
        Assert.Equal(path, launched.GetAttribute("FileName"));
        Assert.Equal("/app", launched.GetAttribute("WorkingDirectory"));
        Assert.Equal(request.Arguments, launched.GetAttribute("Arguments"));
        Assert.Equal("True", launched.GetAttribute("UseExternalConsole"));
      }
      // In every row the environment variable lands under the core options as a key-value item;
      // the null-conditional turns a missing node into a failed assertion rather than a
      // NullReferenceException.
      Assert.Equal("test", run.SelectSingleNode("CoreOptions/AdditionalEnvironmentVariables/KeyValueItem[@Key='MODE']/@Value")?.Value);
    }

    [Fact]
    public void ALaunchedSessionIsRegisteredWhenTheProcessConnectsAndFinishedWithIt()
    {
      var store = Shell.NewFolder();
      using var shell = Shell.WithStore(Shell.NewFolder(), store);
      var host = OpenSolution(shell, out _);
      host.OsAndRuntime.Value = new OsAndRuntime(Runtime.DotNetFramework);
      host.ProfileRequest.Fire(new DotTraceProfileRequest {Path = "/app/App.exe", WorkDir = "/app", Arguments = ""});
      // Single proves exactly one launch happened; its Second is the handler that receives the
      // profiled process's events.
      var handler = shell.Get<ProfilerLauncher>().Launched.Single().Second;
      var collection = shell.Get<SessionsCollection>();

      handler.OnCoreConnected(new CoreIdentity(Guid.NewGuid(), Guid.NewGuid()), new ProfileeProcessInfo(5, "/app/App.exe", "App.exe"));
      // Registration is asynchronous, so the test polls until the collection reports an open
      // session.
      Assert.True(Shell.WaitFor(() => collection.HasRegisteredSession.Value));
      var snapshot = Shell.NewFolder().Combine("s.dtp");
      File.WriteAllText(snapshot.FullPath, "index");
      handler.OnSnapshotDone(new SnapshotDoneEventArgs(snapshot), new ProfileeProcessInfo(5, "/app/App.exe", "App.exe"));
      // Finishing profiling unregisters the session, which then stays listed in the configured
      // store with the launched kind and one artifact for the snapshot.
      handler.OnProfilingFinished(() => 0);

      Assert.True(Shell.WaitFor(() => !collection.HasRegisteredSession.Value));
      var session = collection.Sessions.Single();
      Assert.Equal(store, session.SessionFolder.Parent);
      Assert.Equal("StandaloneApp", session.Configuration.ApplicationKind.ToString());
      Assert.Equal("/app/App.exe", session.Artifacts.Single().ProcessName);
    }

    [Fact]
    public void UnityProfilingNeedsAKnownEditorVersionAndTakesTheEditorsPathFromItsProcess()
    {
      using var shell = Shell.WithStore(Shell.NewFolder(), Shell.NewFolder());
      var host = OpenSolution(shell, out _);
      var launched = shell.Get<ProfilerLauncher>().Launched;

      // A version below the minimum is refused with a message and nothing is launched.
      host.UnityProfileRequest.Fire(new DotTraceUnityProfileRequest {Version = "2018.2.1f1", HeuristicPath = "/unity/Editor"});
      Assert.Equal("Unable to start profiling: Unity 2018.3 or later required", MessageBox.Shown.Last());
      // The yes/no answer is set to no before the request without a version, and no launch
      // follows.
      MessageBox.YesNoAnswer = _ => false;
      host.UnityProfileRequest.Fire(new DotTraceUnityProfileRequest {HeuristicPath = "/unity/Editor"});
      Assert.Empty(launched);

      // Passing this test process's own id as Pid leads to a refusal asking to close the editor,
      // again with no launch.
      host.UnityProfileRequest.Fire(new DotTraceUnityProfileRequest {Version = "2019.4.1f1", Pid = Environment.ProcessId, HeuristicPath = "/unity/Editor"});
      Assert.Empty(launched);
      Assert.Contains("Close the Unity Editor", MessageBox.Shown.Last());
      host.UnityProfileRequest.Fire(new DotTraceUnityProfileRequest {Version = "2019.4.1f1", HeuristicPath = "/unity/Editor", Arguments = "-projectPath Game"});

      var unity = (XmlElement) Launched(shell).SelectSingleNode("UnityArgument");
      // The launched FileName is the current process's main module path, not the HeuristicPath
      // given in the request.
      Assert.Equal(Process.GetCurrentProcess().MainModule.FileName, unity.GetAttribute("FileName"));
      Assert.Equal("-projectPath Game", unity.GetAttribute("Arguments"));
    }

    [Fact]
    public void TheLocalProcessesAreListedAndAttachingToOneOfThemLaunchesItsRuntime()
    {
      using var shell = Shell.WithStore(Shell.NewFolder(), Shell.NewFolder());
      var host = OpenSolution(shell, out _);
      var runtimeVersion = Environment.Version.ToString(3);

      // Result blocks until the list request completes. The test process must appear in the list
      // with its runtime shown as CoreClr plus a three-part version.
      var processes = host.UpdateProcessesListRequest.Start(Unit.Instance).Result;
      var self = processes.Single(p => p.Pid == Environment.ProcessId);
      Assert.Equal("CoreClr/" + runtimeVersion, self.Version);

      // Attaching to a sleep process launches nothing; the process is killed right after the
      // request.
      using (var sleeper = Process.Start("sleep", "30"))
      {
        host.AttachRequest.Fire(new DotTraceAttachRequest(sleeper.Id));
        sleeper.Kill();
      }
      Assert.Empty(shell.Get<ProfilerLauncher>().Launched);
      // Attaching to the test process launches an AttachArgument with its id and the same runtime
      // type and version as the process list.
      host.AttachRequest.Fire(new DotTraceAttachRequest(Environment.ProcessId));
      var attach = (XmlElement) Launched(shell).SelectSingleNode("AttachArgument");
      Assert.Equal(Environment.ProcessId.ToString(), attach.GetAttribute("ProcessId"));
      Assert.Equal("CoreClr", attach.GetAttribute("RuntimeType"));
      Assert.Equal(runtimeVersion, attach.GetAttribute("RuntimeVersion"));
    }
  }
}
