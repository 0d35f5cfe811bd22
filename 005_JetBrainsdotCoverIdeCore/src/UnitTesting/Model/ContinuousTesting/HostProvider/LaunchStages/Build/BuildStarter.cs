/*
 * Starts at most one continuous-testing build per instance and gives every caller the same task
 * for it. It first picks the projects to build from the application-wide build mode: null for the
 * whole solution, the projects owning elements of the unit test sessions, or those plus projects
 * whose output assemblies match the coverage filters. If the solution builder is already running a
 * request, the build starts on the guarded main thread after that request completes; otherwise it
 * starts at once. A started request is registered as an own build and passed to every build helper
 * before it executes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.Annotations;
using JetBrains.Application.Settings;
using JetBrains.Application.Threading;
using JetBrains.Application.Threading.Tasks;
using JetBrains.dotCover.DataAccess.Filtering.Dal.Interface;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.HostProvider;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting.Settings;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
using JetBrains.dotCover.Shared.Tasks;
using JetBrains.dotCover.Workspace.Contract.Filtering;
using JetBrains.Lifetimes;
using JetBrains.Metadata.Access;
using JetBrains.Metadata.Utils;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Features.SolutionBuilders;
using JetBrains.ReSharper.Resources.Shell;
using JetBrains.ReSharper.UnitTestFramework.Session;
using JetBrains.Util;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.ContinuousTesting.HostProvider.LaunchStages.Build
{
  internal class BuildStarter : IBuildStarter
  {
    private readonly Lifetime myLifetime;
    private readonly ISolution mySolution;
    private readonly IUnitTestSession[] myUnitTestSessions;
    private readonly IUnitTestingFiltersProvider myUnitTestingFiltersProvider;
    private readonly ISolutionBuilder mySolutionBuilder;
    private readonly SolutionBuilderRequestAdvancedSettings myAdvancedBuildRequestSettings;
    private readonly IContinuousTestingOwnBuildsRegistry myOwnBuildsRegistry;
    private readonly IContinuousTestingBuildHelper[] myBuildHelpers;
    private readonly ISolutionCoverageMissingCoverageInfoTracker myMissingCoverageInfoTracker;
    private readonly ISettingsStore mySettingsStore;
    private readonly IShellLocks myShellLocks;
    private readonly ILogger myLogger;
    /// <summary>
    /// Guards the check-and-create of myStartBuildTask, so concurrent first callers cannot create
    /// two builds.
    /// </summary>
    private readonly object mySyncObject = new object();
    /// <summary>
    /// Set on the first call and never reset, so later callers get the same task even after it has
    /// completed or failed.
    /// </summary>
    private Task<SolutionBuilderRequest> myStartBuildTask;

    public BuildStarter(Lifetime lifetime, ISolution solution, IUnitTestSession[] unitTestSessions,
      IUnitTestingFiltersProvider unitTestingFiltersProvider, ISolutionBuilder solutionBuilder,
      SolutionBuilderRequestAdvancedSettings advancedBuildRequestSettings,
      IContinuousTestingOwnBuildsRegistry ownBuildsRegistry,
      IContinuousTestingBuildHelper[] buildHelpers,
      ISolutionCoverageMissingCoverageInfoTracker missingCoverageInfoTracker, ISettingsStore settingsStore,
      IShellLocks shellLocks, ILogger logger)
    {
      myLifetime = lifetime;
      mySolution = solution;
      myUnitTestSessions = unitTestSessions;
      myUnitTestingFiltersProvider = unitTestingFiltersProvider;
      mySolutionBuilder = solutionBuilder;
      myAdvancedBuildRequestSettings = advancedBuildRequestSettings;
      myOwnBuildsRegistry = ownBuildsRegistry;
      myBuildHelpers = buildHelpers;
      myMissingCoverageInfoTracker = missingCoverageInfoTracker;
      mySettingsStore = settingsStore;
      myShellLocks = shellLocks;
      myLogger = logger;
    }

    /// <summary>
    /// The continuation runs on the guarded main-thread scheduler under myLifetime and returns an
    /// inner task. Unwrap flattens that task, so callers get a task that completes with the request
    /// itself, either at once or after an earlier build ends.
    /// </summary>
    public Task<SolutionBuilderRequest> GetOrCreateStartBuildTask()
    {
      lock (mySyncObject)
      {
        if (myStartBuildTask != null)
          return myStartBuildTask;

        myStartBuildTask = GetProjectsToBuildAsync()
          .ContinueWithExceptionPropagation(projectsToBuild =>
          {
            // The running request is checked when the project list is ready, not when this method
            // is called.
            var runningBuildRequest = mySolutionBuilder.TryGetCurrentRunningRequest();
            if (runningBuildRequest == null)
              return Task.FromResult(StartBuild(projectsToBuild));

            // In a case when solution is already being built, we subscribe on build completion and only then
            // start our own build.
            // We subscribe on completion via ContinueWith, that's why we create here a TaskCompletionSource and copy
            // a result of startBuildTask into it in ContinueWith.
            var tcs = new TaskCompletionSource<SolutionBuilderRequest>();

            runningBuildRequest.ContinueWith(myLifetime,
              request =>
              {
                // This runs whatever the outcome of the earlier request, because the callback
                // ignores its request argument.
                myShellLocks.Tasks.StartNew(myLifetime, Scheduling.MainGuard, () => StartBuild(projectsToBuild))
                  .FlowInto(tcs, myShellLocks.Tasks.Scheduler);
              });

            return tcs.Task;
          }, myLifetime, myShellLocks.Tasks.GuardedMainThreadScheduler)
          .Unwrap();

        return myStartBuildTask;
      }
    }

    private Task<IProject[]> GetProjectsToBuildAsync()
    {
      // The mode is read once, when the task is created, so later setting changes do not affect
      // the cached task.
      var buildMode = mySettingsStore.BindToContextTransient(ContextRange.ApplicationWide).GetValue((ContinuousTestingSettings s) => s.BuildMode);

      // WholeSolution needs no project lookup, so a completed task holding null is returned
      // without scheduling background work.
      if (buildMode == ContinuousTestingBuildMode.WholeSolution)
        return Task.FromResult((IProject[]) null);
      return myShellLocks.Tasks.StartNew(myLifetime, Scheduling.FreeThreaded, () =>
      {
        switch (buildMode)
        {
          case ContinuousTestingBuildMode.TestProjects:
            return GetTestProjects().ToArray();
          case ContinuousTestingBuildMode.TestProjectsAndProjectsWithCoverage:
            // A set, so a project found both as a test project and as a covered project is built
            // only once.
            var projectsToBuild = GetTestProjects().AsSet();

            // Covered projects are added only if coverage info exists or some session covers new
            // and outdated tests. Otherwise this mode builds the same projects as TestProjects.
            if (myMissingCoverageInfoTracker.CoverageInfoExists.Value ||
              myUnitTestSessions.Any(uts => uts.ContinuousTestingMode.Value == DotCoverContinuousTestingModes.CoverNewAndOutdated))
              projectsToBuild.AddRange(GetProjectsWithEnabledCoverageAnalysis());

            return projectsToBuild.ToArray();
          default:
            myLogger.Error("Unknown continuous testing build mode: {0}. Whole solution will be built", buildMode);
            // Null means the whole solution, as with WholeSolution mode.
            return null;
        }
      });
    }

    /// <summary>
    /// Collects the distinct valid owning projects of all session elements under a read lock; for
    /// example, ten elements spread over two projects yield two projects.
    /// </summary>
    private IEnumerable<IProject> GetTestProjects()
    {
      var result = new JetHashSet<IProject>();

      using (myShellLocks.UsingReadLock())
        foreach (var unitTestSession in myUnitTestSessions)
        foreach (var element in unitTestSession.Elements)
        {
          var ownerProject = element.Id.Project;
          if (ownerProject.IsValid())
            result.Add(ownerProject);
        }

      return result;
    }

    /// <summary>
    /// Coverage filters are turned into wildcards once per call. Invalid projects and projects not
    /// in the user view are skipped. A project is added once if any of its target framework outputs
    /// matches, because the break stops checking its remaining frameworks.
    /// </summary>
    private IEnumerable<IProject> GetProjectsWithEnabledCoverageAnalysis()
    {
      var result = new List<IProject>();
      var coverageFilters = myUnitTestingFiltersProvider.GetCoverageFilters().ToProfilerFilters().ToWildcards();

      using (myShellLocks.UsingReadLock())
        foreach (var project in mySolution.GetAllProjects())
        {
          if (!project.IsValid() || !project.IsProjectFromUserView())
            continue;

          foreach (var targetFrameworkId in project.TargetFrameworkIds)
          {
            var outputAssemblyName = project.GetOutputAssemblyName(targetFrameworkId);
            var name = AssemblyNameInfo.Create(outputAssemblyName);
            var match = PatternMetadataFiltersMatcher.Match(name, coverageFilters, out _);

            if (!match)
              continue;

            result.Add(project);
            break;
          }
        }

      return result;
    }

    /// <summary>
    /// Holds a read lock while it creates, registers, notifies helpers and executes, so the
    /// registry and helpers see the request before it runs. A null array builds the whole solution.
    /// </summary>
    private SolutionBuilderRequest StartBuild([CanBeNull] IProject[] projectsToBuild)
    {
      using (ReadLockCookie.Create())
      {
        var request = mySolutionBuilder.CreateBuildRequest(BuildSessionTarget.Build, projectsToBuild,
          SolutionBuilderRequestSilentMode.Report, myAdvancedBuildRequestSettings);

        myOwnBuildsRegistry.RegisterBuild(request);

        foreach (var buildHelper in myBuildHelpers)
          buildHelper.OnBeforeBuildStarted(request);

        mySolutionBuilder.ExecuteBuildRequest(request);

        return request;
      }
    }
  }
}
