/*
 * Drives continuous testing through the CoverageShell doubles, whose components record builds,
 * launches and prepared runs instead of doing them. A PSI change marks the tests that cover the
 * changed method outdated, and the CoverNewAndOutdated mode first asks about tests without
 * coverage. The facts also check the runner configuration built from settings and filters, which
 * projects a continuous-testing build takes, and the build's waiting and abort behaviour. Most
 * facts step a launch forward by waiting for the builder to record a build and then calling Finish
 * on it, since the launch only goes on after that.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Application.Components;
using JetBrains.Application.UI.Components;
using JetBrains.Application.Settings;
using JetBrains.dotCover.ClientCore.Workspaces.Model.Interface;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.ContinuousTesting.HostProvider.LaunchStages.Build;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.HostProvider;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.ContinuousTesting.PsiBasedAffectedTestsDetection;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting.Settings;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
using JetBrains.dotCover.Workspace;
using JetBrains.dotCover.Workspace.Contract.CoverageTree;
using JetBrains.dotCover.Workspace.Contract.CoverageTreeReverseCoverage;
using JetBrains.dotCover.Workspace.Contract.SourceCodeMapping;
using JetBrains.dotCover.Workspace.Contract.UnitTesting;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Features.SolutionBuilders;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Launch;
using JetBrains.ReSharper.UnitTestFramework.Launch.Stages;
using JetBrains.ReSharper.UnitTestFramework.Session;
using JetBrains.Util;
using Tests.CoverageInteractiveCore;
using Tests.ProfilingSessions;
using Xunit;

namespace Tests.CoverageIdeCore
{
  /// <summary>
  /// Tests in one xUnit collection never run in parallel, which matters because one fact here sets
  /// the static MessageBox.YesNoAnswer.
  /// </summary>
  [Collection(nameof(MessageBox))]
  public class ContinuousTestingTests
  {
    /// <summary>
    /// A solution with tests T1 (with the case T1a) and T2, whose coverage workspace holds a snapshot where T1 covers Worker.Run.
    /// </summary>
    private static async Task<(ComponentContainer Solution, UnitTestElement T1, UnitTestElement T2)> OpenCoveredSolution(CoverageShell shell)
    {
      var project = new Project("App", false);
      var solution = shell.OpenSolution(new Solution(FileSystemPath.Parse("/s/A.sln"), new IProject[] {project}));
      // T1 gets the child case T1.T1a so outdated status can be checked on the case and on its
      // parent.
      var (t1, t2) = (new UnitTestElement("T1", project, new UnitTestElement("T1.T1a", project)), new UnitTestElement("T2", project));
      solution.GetComponent<UnitTestElementManager>().Elements.AddRange(new[] {t1, t2});
      // The reverse-coverage provider is cast to its concrete double so its CoveringTests map can
      // be filled: one node is covered by T1 in session "S", keyed by T1's persistent id.
      var snapshot = (await shell.BindSolutionWorkspace(solution)).LoadSnapshot(CoverageShell.SampleTree());
      ((CoverageTreeReverseCoverageProvider) snapshot.GetComponent<ICoverageTreeReverseCoverageProvider>()).CoveringTests[new CoverageNodeId(5)] =
        new List<UnitTestSessionTestId> {new UnitTestSessionTestId("S", t1.Id.PersistentId)};
      return (solution, t1, t2);
    }

    [Fact]
    public async Task ACodeChangeMarksTheTestsThatCoverItOutdated()
    {
      using var shell = new CoverageShell();
      var (solution, t1, t2) = await OpenCoveredSolution(shell);
      var results = solution.GetComponent<UnitTestResultManager>();

      // The change names project App, type Worker, method Run with signature "()", which matches
      // the covered node set up above.
      solution.GetComponent<PsiChangesNotifier>().OnPsiChanged(new PsiChange(new[] {new SourceCodeInfo("App", null, "App", new[] {"Worker"}, "Run", "()")}, null));

      // Marking happens asynchronously, so the child case is polled first; the parent is then
      // outdated too, and T2, which covers nothing changed, stays Unknown.
      Assert.True(Shell.WaitFor(() => results.GetResult(t1.Children.Single()) == UnitTestResultStatus.Outdated));
      Assert.Equal(UnitTestResultStatus.Outdated, results.GetResult(t1));
      Assert.Equal(UnitTestResultStatus.Unknown, results.GetResult(t2));
    }

    [Fact]
    public async Task StartingToCoverNewAndOutdatedTestsOffersToCoverTheTestsWithoutCoverage()
    {
      using var shell = new CoverageShell();
      var (solution, t1, t2) = await OpenCoveredSolution(shell);
      var questions = new List<string>();
      // Answers every yes/no question with yes and records the text so the wording can be checked.
      MessageBox.YesNoAnswer = question => { questions.Add(question); return true; };
      var session = new UnitTestSession(shell.Lifetime, "S", t1, t2);
      solution.GetComponent<UnitTestSessionRepository>().Add(session);
      var launches = solution.GetComponent<UnitTestLaunchManager>().Launched;

      // The mode is chosen before the switch turns on, and turning it on is what starts the launch
      // awaited below.
      session.ContinuousTestingMode.Value = DotCoverContinuousTestingModes.CoverNewAndOutdated;
      session.ContinuousTestingIsOn.Value = true;

      Assert.True(Shell.WaitFor(() => launches.Count == 1));
      Assert.StartsWith("Coverage info for some tests in session 'S' is absent or outdated. Without this info", questions.Single());
      // Only T2 lacks coverage info, so the launch holds T2 alone and goes to the coverage host
      // provider.
      Assert.Equal(new IUnitTestElement[] {t2}, launches.Single().Elements);
      Assert.Equal(CoverageHostProviderConstants.ProviderId, launches.Single().HostProviderId);

      // The launch runs through continuous testing's host: it builds, then the coverage host prepares the run of that test.
      var builder = solution.GetComponent<SolutionBuilder>();
      Assert.True(Shell.WaitFor(() => builder.Executed.Count == 1));
      // Finishing the recorded build lets the launch go on to the coverage host, which then
      // prepares a run holding only T2.
      builder.Executed.Single().Finish();
      var cover = solution.GetComponent<CoverHostProvider>();
      Assert.True(Shell.WaitFor(() => cover.PreparedRuns.Count == 1));
      Assert.Equal(new IUnitTestElement[] {t2}, cover.PreparedRuns.Cast<UnitTestRun>().SelectMany(run => run.Elements));
    }

    [Fact]
    public void TheRunnersConfigurationTakesTheFiltersAndNgenSettingAndIsRedoneOnTheirChange()
    {
      using var shell = new CoverageShell();
      var solution = shell.OpenSolution(new Solution(FileSystemPath.Parse("/s/A.sln"), new IProject[0]));
      // Each configurator gets a counter on ReconfigurationRequired, so every settings or filter
      // change that asks for a rebuild of the configuration is counted.
      var configurators = solution.GetComponent<IEnumerable<IPreloadedCoverageTaskRunnerConfigurator>>().ToList();
      var reconfigurations = 0;
      foreach (var configurator in configurators)
        configurator.ReconfigurationRequired.Advise(shell.Lifetime, () => reconfigurations++);
      PreloadedCoverageTaskRunnerConfiguration Configure()
      {
        var configuration = new PreloadedCoverageTaskRunnerConfiguration();
        // The configurators adjust one shared configuration object, in turn, on the shell's
        // dispatcher.
        shell.Threading.Dispatcher.Invoke("configure", () => configurators.ForEach(configurator => configurator.AdjustConfiguration(configuration)));
        return configuration;
      }

      var first = Configure();
      // Defaults: NGen images on, one include filter "*", and three attribute exclude filters.
      Assert.True(first.UseNgenImages);
      Assert.Equal(new[] {"*"}, first.CoverageFilters.IncludeFilters.Select(f => f.ModuleMask));
      Assert.Equal(3, first.AttributeFilters.ExcludeFilters.Count);

      shell.Settings.SetValue((JetBrains.dotCover.Interactive.Core.Settings.Model.Interface.GeneralSettingsKey s) => s.UseNGenImages, false);
      // Turning NGen off fires exactly one reconfiguration; the exclude filter added next fires a
      // second one.
      Assert.Equal(1, reconfigurations);
      shell.Threading.Dispatcher.Invoke("exclude", () => shell.Get<JetBrains.dotCover.Interactive.Core.FilterManagement.Model.Interface.IFilterSettingsAccessor>()
        .AddExcludeCoverageFilters(new[] {new JetBrains.dotCover.Workspace.Contract.Filtering.CoverageFilter("Tests")}));
      Assert.Equal(2, reconfigurations);
      var second = Configure();
      Assert.False(second.UseNgenImages);
      Assert.Equal(new[] {"Tests"}, second.CoverageFilters.ExcludeFilters.Select(f => f.ModuleMask));
    }

    [Fact]
    public async Task TheBuildOfAContinuousTestingLaunchPicksItsProjectsWaitsForARunningBuildAndIsAbortedWithTheLaunch()
    {
      using var shell = new CoverageShell();
      // Each project gets an output path and a net8.0 target framework so the build stage can
      // choose among them by assembly.
      var (tests, app, other) = (new Project("Tests", false, FileSystemPath.Parse("/o/Tests.dll")), new Project("App", false, FileSystemPath.Parse("/o/App.dll")),
        new Project("Other", false, FileSystemPath.Parse("/o/Other.dll")));
      foreach (var project in new[] {tests, app, other})
        project.TargetFrameworks.Add(JetBrains.Util.Dotnet.TargetFrameworkIds.TargetFrameworkId.Create("net8.0"));
      var solution = shell.OpenSolution(new Solution(FileSystemPath.Parse("/s/A.sln"), new IProject[] {tests, app, other}));
      var session = new UnitTestSession(shell.Lifetime, "S", new UnitTestElement("T1", tests));
      session.ContinuousTestingIsOn.Value = true;
      var builder = solution.GetComponent<SolutionBuilder>();
      var ownBuilds = solution.GetComponent<IContinuousTestingOwnBuildsRegistry>();
      // The "Oth*" exclude keeps Other out of coverage, so Other is never picked even when covered
      // code is built.
      shell.Threading.Dispatcher.Invoke("exclude", () => shell.Get<JetBrains.dotCover.Interactive.Core.FilterManagement.Model.Interface.IFilterSettingsAccessor>()
        .AddExcludeCoverageFilters(new[] {new JetBrains.dotCover.Workspace.Contract.Filtering.CoverageFilter("Oth*")}));
      UnitTestLaunch Launch() => solution.GetComponent<UnitTestLaunchManager>().Launch(session, session.Elements, "Run");
      // Launches the session, waits for the build it starts, finishes it, waits up to ten seconds
      // for the launch to complete, and returns the projects that build was given.
      async Task<IProject[]> Build()
      {
        var count = builder.Executed.Count;
        var launch = Launch();
        Assert.True(Shell.WaitFor(() => builder.Executed.Count > count));
        var build = builder.Executed.Last();
        build.Finish();
        await launch.Completion.WaitAsync(TimeSpan.FromSeconds(10));
        return build.Projects;
      }

      // Without coverage info and without a covering session only the test projects are built.
      Assert.Equal(new[] {tests}, await Build());
      session.ContinuousTestingMode.Value = DotCoverContinuousTestingModes.CoverNewAndOutdated;
      // CoverNewAndOutdated adds App to Tests but not Other; names are sorted for a stable
      // comparison.
      Assert.Equal(new[] {"App", "Tests"}, (await Build()).Select(p => p.Name).OrderBy(n => n));
      shell.Settings.SetValue((ContinuousTestingSettings s) => s.BuildMode, ContinuousTestingBuildMode.TestProjects);
      Assert.Equal(new[] {tests}, await Build());

      shell.Settings.SetValue((ContinuousTestingSettings s) => s.BuildMode, ContinuousTestingBuildMode.WholeSolution);
      // A build started outside continuous testing and left unfinished, so the launch has to wait
      // for it.
      var running = builder.CreateBuildRequest(BuildSessionTarget.Build, null, SolutionBuilderRequestSilentMode.Silent, new SolutionBuilderRequestAdvancedSettings());
      builder.ExecuteBuildRequest(running);
      var launch = Launch();
      // After 100 ms the running build is still the last one recorded, so the launch has not
      // started its own build yet.
      Thread.Sleep(100);
      Assert.Same(running, builder.Executed.Last());
      running.Finish();
      Assert.True(Shell.WaitFor(() => builder.Executed.Last() != running));
      var own = builder.Executed.Last();
      // In WholeSolution mode the launch's own build gets no project list, and only that build is
      // registered as its own.
      Assert.Null(own.Projects);
      Assert.True(ownBuilds.IsOwnBuild(own) && !ownBuilds.IsOwnBuild(running));

      // A launch aborted while its build runs aborts that build.
      launch.Abort();
      // Aborting while the own build runs ends the launch with OperationCanceledException and
      // aborts that build.
      await Assert.ThrowsAsync<OperationCanceledException>(() => launch.Completion.WaitAsync(TimeSpan.FromSeconds(10)));
      Assert.True(own.IsAborted);
    }

    [Fact]
    public async Task EveryContinuousTestingLaunchEndsWhenItsBuildFinishesAsItHooksOn()
    {
      using var shell = new CoverageShell();
      var project = new Project("Tests", false);
      var solution = shell.OpenSolution(new Solution(FileSystemPath.Parse("/s/A.sln"), new IProject[] {project}));
      var session = new UnitTestSession(shell.Lifetime, "S", new UnitTestElement("T1", project));
      session.ContinuousTestingIsOn.Value = true;
      var builder = solution.GetComponent<SolutionBuilder>();
      using var stop = new CancellationTokenSource();
      // Background loop that finishes each recorded build in order until it is stopped.
      var finisher = Task.Run(() =>
      {
        for (var finished = 0; !stop.IsCancellationRequested;)
          if (builder.Executed.Count > finished && builder.Executed[finished] is { } build)
          {
            // Its finishing takes a moment, while the launch hooks on.
            build.ContinueWith(shell.Lifetime, _ => Thread.Sleep(10));
            build.Finish();
            finished++;
          }
      });
      // Twenty launches in a row, each of which must complete within ten seconds.
      for (var i = 0; i < 20; i++)
        await solution.GetComponent<UnitTestLaunchManager>().Launch(session, session.Elements, "Run").Completion.WaitAsync(TimeSpan.FromSeconds(10));
      stop.Cancel();
      await finisher;
    }

    /// <summary>
    /// An empty strategy type is enough to mark an element as a Windows Store test.
    /// </summary>
    private class WindowsStoreStrategy : IMsTestMetroStrategy { }

    [Fact]
    public async Task AContinuousTestingLaunchBuildsOnceBeforeItsOtherStagesAndRefusesWindowsStoreRuns()
    {
      using var shell = new CoverageShell();
      var project = new Project("Tests", false);
      var solution = shell.OpenSolution(new Solution(FileSystemPath.Parse("/s/A.sln"), new IProject[] {project}));
      var (t1, t2) = (new UnitTestElement("T1", project), new UnitTestElement("T2", project) {RunStrategy = new WindowsStoreStrategy()});
      var session = new UnitTestSession(shell.Lifetime, "S", t1, t2);
      session.ContinuousTestingIsOn.Value = true;
      // With ShadowCopyAllFiles on, the launch settings are expected to use external shadow copy.
      shell.Settings.SetValue((ContinuousTestingSettings s) => s.ShadowCopyAllFiles, true);
      var builder = solution.GetComponent<SolutionBuilder>();

      var launch = solution.GetComponent<UnitTestLaunchManager>().Launch(session, session.Elements, "Run");

      Assert.True(Shell.WaitFor(() => builder.Executed.Count == 1));
      // While the build runs only the building stage exists; the other stages come after it
      // finishes.
      Assert.Single(launch.Stages);
      builder.Executed.Single().Finish();
      await launch.Completion.WaitAsync(TimeSpan.FromSeconds(10));
      // The full stage order after completion, starting with the continuous-testing build stage;
      // the builder still records a single build.
      Assert.Equal(new[] {typeof(BuildingContinuousTestingBuildStage), typeof(RefreshProjectPropertiesStage), typeof(DiscoveryStage), typeof(BuildPipelineStage),
        typeof(ApplyRulesStage), typeof(RunTestsStage), typeof(FinishLaunchStage)}, launch.Stages.Select(stage => stage.GetType()));
      Assert.Single(builder.Executed);
      Assert.Equal(ShadowCopyOption.External, launch.Settings.TestRunner.ShadowCopy.Value);
      // The normal run host prepares only T1, and T2 gets a result saying Windows Store tests are
      // not supported.
      Assert.Equal(new[] {t1}, solution.GetComponent<RunHostProvider>().PreparedRuns.Cast<UnitTestRun>().SelectMany(run => run.Elements));
      Assert.Equal("Windows Store tests are not supported by Continuous Testing", solution.GetComponent<UnitTestResultManager>().GetResult(t2, session).ShortMessage);
    }
  }
}
