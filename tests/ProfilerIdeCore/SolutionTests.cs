/*
 * Tests the solution-level views of profiling sessions, settings and action interception. Session
 * writes a session whose run configuration carries an application kind and one profiled process,
 * then moves it into the watched store. The first test checks which sessions each solution claims
 * as the store changes. The others check that a filter setting persists per solution path and that
 * an interceptable action calls its interceptors before its own body.
 */
using System.Linq;
using JetBrains.Application.DataContext;
using JetBrains.Application.UI.Actions;
using JetBrains.Common.Util.Shell.Actions;
using JetBrains.DotTrace.Ide.Core.Common.Helpers.Actions;
using JetBrains.DotTrace.Ide.Core.Common.Interfaces;
using JetBrains.DotTrace.Ide.Core.Common.ShellComponents;
using JetBrains.Lifetimes;
using JetBrains.Profiler.ProfilingSessions.Sessions;
using JetBrains.ProjectModel;
using JetBrains.Util;
using Tests.ProfilingSessions;
using Xunit;

namespace Tests.ProfilerIdeCore
{
  public class SolutionTests
  {
    /// <summary>
    /// kind becomes the session's ApplicationKind, as the web assertion below shows, and process
    /// becomes the recorded process path.
    /// </summary>
    private static SessionData Session(Shell shell, FileSystemPath store, string name, string process, string kind)
    {
      var folder = Shell.NewFolder().Combine(name);
      folder.CreateDirectory();
      var document = new System.Xml.XmlDocument();
      document.LoadXml($"<Run Kind=\"{kind}\" />");
      var session = SessionData.CreateSession(shell.Threading, folder, document.DocumentElement);
      session.AddProfiledProcess(System.Guid.NewGuid(), process);
      session.Finish();
      System.IO.Directory.Move(folder.FullPath, store.Combine(name).FullPath);
      return session;
    }

    [Fact]
    public void TheSolutionsSessionsAreThoseOfItsOutputsAndFollowTheStore()
    {
      var store = Shell.NewFolder();
      using var shell = Shell.WithStore(Shell.NewFolder(), store);
      Session(shell, store, "dt_261201_100000", "/bin/App.exe", "StandaloneApp");
      Session(shell, store, "dt_261201_100001", "/bin/Other.exe", "StandaloneApp");
      Session(shell, store, "dt_261201_100002", "/bin/w3wp.exe", "ASPNetWebApplicationK7");
      Assert.True(Shell.WaitFor(() => shell.Get<ISessionCollection>().Sessions.Count == 3));

      // App's project output /out/App.exe matches the session for /bin/App.exe even though the
      // folders differ, and does not match Other.exe. The Site project, created with true, gets
      // the w3wp.exe session of the web kind.
      var app = shell.OpenSolution(new Solution(store.Combine("App.sln"), new IProject[] {new Project("App", false, FileSystemPath.Parse("/out/App.exe"))}));
      var web = shell.OpenSolution(new Solution(store.Combine("Web.sln"), new IProject[] {new Project("Site", true, FileSystemPath.Parse("/out/Site.dll"))}));
      // These collections are live: later assertions wait on the same instances as the store
      // changes.
      var appSessions = app.GetComponent<ISolutionSessionsProvider>().Sessions;
      var webSessions = web.GetComponent<ISolutionSessionsProvider>().Sessions;
      Assert.True(Shell.WaitFor(() => appSessions.Count == 1 && webSessions.Count == 1));
      Assert.Equal("/bin/App.exe", appSessions.Single().ProcessName);
      Assert.Equal(ApplicationKind.ASPNetWebApplicationK7, webSessions.Single().Configuration.ApplicationKind);

      // A CoreClr session for a bare App.exe also joins App's list. Deleting the first session's
      // folder drops that session and leaves the new one.
      Session(shell, store, "dt_261201_100003", "App.exe", "CoreClr");
      Assert.True(Shell.WaitFor(() => appSessions.Count == 2));
      System.IO.Directory.Delete(store.Combine("dt_261201_100000").FullPath, true);
      Assert.True(Shell.WaitFor(() => appSessions.Count == 1));
      Assert.Equal("App.exe", appSessions.Single().ProcessName);
    }

    [Fact]
    public void TheFilterBySolutionOptionIsKeptPerSolution()
    {
      using var shell = new Shell(Shell.NewFolder());
      // The first solution lives only until the block ends, so the later open of the same path is
      // a fresh solution that reads the stored value.
      using (var lifetime = new LifetimeDefinition())
      {
        var first = shell.OpenSolution(new Solution(FileSystemPath.Parse("/a/A.sln"), new IProject[0]), lifetime.Lifetime);
        Assert.False(first.GetComponent<IIdeIntegrationSolutionSettingsProvider>().FilterSnapshotsBySolution.Value);
        first.GetComponent<IIdeIntegrationSolutionSettingsProvider>().FilterSnapshotsBySolution.Value = true;
      }
      var reopened = shell.OpenSolution(new Solution(FileSystemPath.Parse("/a/A.sln"), new IProject[0]));
      var other = shell.OpenSolution(new Solution(FileSystemPath.Parse("/b/B.sln"), new IProject[0]));
      Assert.True(reopened.GetComponent<IIdeIntegrationSolutionSettingsProvider>().FilterSnapshotsBySolution.Value);
      Assert.False(other.GetComponent<IIdeIntegrationSolutionSettingsProvider>().FilterSnapshotsBySolution.Value);
    }

    /// <summary>
    /// ExecuteCore only records that it ran, so the interceptor can tell whether it was called
    /// before or after the body.
    /// </summary>
    private class Recorded : InterceptableDotTraceAction
    {
      public string Ran;
      protected override void ExecuteCore(IDataContext context, DelegateExecute nextExecute) => Ran = "ran";
    }

    private class RecordingInterceptor : IDotTraceActionInterceptor
    {
      public readonly System.Collections.Generic.List<string> Seen = new System.Collections.Generic.List<string>();
      public Recorded Action;
      public int Priority => 1;
      /// <summary>
      /// Appends the type name plus "ran" or " before it ran", depending on whether ExecuteCore has
      /// already set Ran; the entry "Recorded before it ran" therefore proves the order.
      /// </summary>
      public void DoBeforeExecute(System.Type actionType) => Seen.Add(actionType.Name + (Action.Ran ?? " before it ran"));
    }

    [Fact]
    public void EachActionGoesThroughTheInterceptorsBeforeItRuns()
    {
      using var shell = new Shell(Shell.NewFolder());
      var interceptor = new RecordingInterceptor {Action = new Recorded()};
      // The interceptor is handed to the child container as a component, next to the fake
      // solution.
      var solution = shell.Container.CreateChild(shell.Lifetime, typeof(SolutionComponentAttribute), new Solution(FileSystemPath.Parse("/a/A.sln"), new IProject[0]), interceptor);
      Assert.IsType<DotTraceEvaluationTrackerFacadeBase>(shell.Get<IDotTraceEvaluationTrackerFacade>());

      interceptor.Action.Execute(new DataContext(solution), () => { });

      Assert.Equal(new[] {"Recorded before it ran"}, interceptor.Seen);
      Assert.Equal("ran", interceptor.Action.Ran);
      // Two interceptors are registered: the recording one and one more.
      Assert.Equal(2, solution.GetComponent<System.Collections.Generic.IEnumerable<IDotTraceActionInterceptor>>().Count());
    }
  }
}
