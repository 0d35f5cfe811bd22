/*
 * Keeps a list of the profiling sessions that belong to the open solution. When solution load is
 * done, a background task collects the file names of the project outputs and whether any project
 * is a web project. If that task is not cancelled, subscriptions to the global session collection
 * are queued. These subscriptions add a session when MatchProcessName, the web check or the
 * assembly check accepts it, and remove it when it leaves the collection. A session is offered
 * again whenever one of its artifacts appears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.Application.Threading;
using JetBrains.Application.Threading.Tasks;
using JetBrains.DataFlow;
using JetBrains.DotTrace.Ide.Core.Common.Interfaces;
using JetBrains.Lifetimes;
using JetBrains.Profiler.ProfilingSessions.Sessions;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Interfaces;
using JetBrains.ProjectModel.Tasks;
using JetBrains.ReSharper.Resources.Shell;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Util.Special;
using JetBrains.Util.Threading.Tasks;

namespace JetBrains.DotTrace.Ide.Core.Common.SolutionComponents
{
  [SolutionComponent]
  public partial class SolutionSessionsProvider : ISolutionSessionsProvider
  {
    private readonly Lifetime myLifetime;
    private readonly ISolution mySolution;
    private readonly IThreading myThreading;
    /// <summary>
    /// Null until UpdateSolutionData runs; subscriptions are only queued after that task completes,
    /// so filtering never sees it unset.
    /// </summary>
    private JetHashSet<string> myProjectOutputs;
    private bool myIsWebSolution;
    private readonly ICollectionEvents<SessionData> myAllSessions;
    public IListEvents<SessionData> Sessions { get; }

    public SolutionSessionsProvider(
      Lifetime lifetime,
      ISolution solution,
      ISessionCollection sessionsCollection,
      ISolutionLoadTasksScheduler scheduler,
      IThreading threading,
      ProjectContext dtrc22853Workaround)
    {
      myLifetime = lifetime;
      mySolution = solution;
      myThreading = threading;
      Sessions = new ListEvents<SessionData>(lifetime, "SolutionSessionsProvider.Session");
      myAllSessions = sessionsCollection.Sessions;
      scheduler.EnqueueTask(new SolutionLoadTask("SolutionSessionsProvider", SolutionLoadTaskKinds.Done, () => threading.Tasks.Queue(lifetime, () => this.UpdateSolutionData(), TaskPriority.Default).ContinueWith(ScheduleSessionAddSubscription)));
    }

    private void ScheduleSessionAddSubscription(Task task)
    {
      // A cancelled update means the solution data was not gathered, so no subscriptions are made.
      if (task.IsCanceled)
        return;

      myThreading.Queue(myLifetime, "SolutionSessionsProvider.SubsriveToSessionAdd",
        SubscribeToSessionsAdd);
    }

    private void SubscribeToSessionsAdd()
    {
      myAllSessions.AddRemove.Advise_Add(myLifetime, args => TryAdd(args.Value));
      myAllSessions.AddRemove.Advise_Remove(myLifetime, args =>
      {
        if (Sessions.Contains(args.Value))
          Sessions.Remove(args.Value);
      });
      // Watches every artifact of every session and offers the artifact's parent session again
      // when it appears. A session rejected at first can therefore be added later. Artifact
      // removal is ignored.
      myAllSessions.SelectMany(
        myLifetime,
        s => s.Artifacts).View(
        myLifetime,
        artefact => TryAdd(artefact.ParentSession),
        _ => { });
    }

    private void TryAdd(SessionData session)
    {
      // Skips duplicates, because the same session can be offered once when it is added and again
      // for each of its artifacts.
      if (Sessions.Contains(session))
        return;
      if (!FilterSession(session))
        return;

      Sessions.Add(session);
    }

    private void UpdateSolutionData()
    {
      using (ReadLockCookie.Create())
      {
        myProjectOutputs = CreateSolutionProjectOutputs();
        myIsWebSolution = mySolution.GetAllProjects().Any(
          project => project.IsWebProject() ||
                     project.IsWebApplication());
      }
    }

    private JetHashSet<string> CreateSolutionProjectOutputs()
    {
      return mySolution.GetAllProjects().SelectMany(
        p => p.GetOutputFilePaths()).Select(
        p => p.Name).ToJetHashSet();
    }

    private bool FilterSession(ISessionData session)
    {
      return MatchProcessName(session) || WebHack(session) ||
             MatchAssemblies(session);
    }

    /// <summary>
    /// Takes each artifact's process name plus the session's own, parses each as a file path, drops
    /// any that fail to parse or are empty, and yields only the file names. For example, a path
    /// ending in app.exe yields app.exe.
    /// </summary>
    private static IEnumerable<string> GetProcessNames(ISessionData session)
    {
      var targetProcessPaths = session.Artifacts.Select(
        a => a.ProcessName).ToList();
      targetProcessPaths.Add(session.ProcessName);

      return targetProcessPaths
        .Select(s => FileSystemPath.TryParse(s))
        .Where(p => !p.IsNullOrEmpty())
        .Select(p => p.Name);
    }

    private bool MatchAssemblies(ISessionData session)
    {
      // True when the session contains a module from any of the solution's project output file
      // names.
      return session.ContainsModuleFrom(myProjectOutputs);
    }

    private bool WebHack(ISessionData session)
    {
      // In a solution with any web project, every session whose application kind is one of the two
      // listed ASP kinds is accepted without further matching.
      return myIsWebSolution && session.Configuration.ApplicationKind.IsAnyOf(
        ApplicationKind.ASPNetWebApplicationK7,
        ApplicationKind.ASPWebApplication);
    }
  }
}
