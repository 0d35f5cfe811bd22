using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Application.Catalogs;
using JetBrains.Application.Components;
using JetBrains.Application.UI.Components;
using JetBrains.Application.Settings;
using JetBrains.dotCover.ClientCore.Workspaces.Model.Interface;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.ContinuousTesting.HostProvider;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.ContinuousTesting.HostProvider.LaunchStages;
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
using JetBrains.ReSharper.TaskRunnerFramework;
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
      var (t1, t2) = (new UnitTestElement("T1", project, new UnitTestElement("T1.T1a", project)), new UnitTestElement("T2", project));
      solution.GetComponent<UnitTestElementManager>().Elements.AddRange(new[] {t1, t2});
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

      solution.GetComponent<PsiChangesNotifier>().OnPsiChanged(new PsiChange(new[] {new SourceCodeInfo("App", null, "App", new[] {"Worker"}, "Run", "()")}, null));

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
      MessageBox.YesNoAnswer = question => { questions.Add(question); return true; };
      var session = new UnitTestSession(shell.Lifetime, "S", t1, t2);
      solution.GetComponent<UnitTestSessionRepository>().Add(session);
      var launches = solution.GetComponent<UnitTestLaunchManager>().Launched;

      session.ContinuousTestingMode.Value = DotCoverContinuousTestingModes.CoverNewAndOutdated;
      session.ContinuousTestingIsOn.Value = true;

      Assert.True(Shell.WaitFor(() => launches.Count == 1));
      Assert.StartsWith("Coverage info for some tests in session 'S' is absent or outdated. Without this info", questions.Single());
      Assert.Equal(new IUnitTestElement[] {t2}, launches.Single().Elements);
      Assert.Equal(CoverageHostProviderConstants.ProviderId, launches.Single().HostProviderId);
    }

    [Fact]
    public void TheRunnersConfigurationTakesTheFiltersAndNgenSettingAndIsRedoneOnTheirChange()
    {
      using var shell = new CoverageShell();
      var solution = shell.OpenSolution(new Solution(FileSystemPath.Parse("/s/A.sln"), new IProject[0]));
      var configurators = solution.GetComponent<IEnumerable<IPreloadedCoverageTaskRunnerConfigurator>>().ToList();
      var reconfigurations = 0;
      foreach (var configurator in configurators)
        configurator.ReconfigurationRequired.Advise(shell.Lifetime, () => reconfigurations++);
      PreloadedCoverageTaskRunnerConfiguration Configure()
      {
        var configuration = new PreloadedCoverageTaskRunnerConfiguration();
        shell.Threading.Dispatcher.Invoke("configure", () => configurators.ForEach(configurator => configurator.AdjustConfiguration(configuration)));
        return configuration;
      }

      var first = Configure();
      Assert.True(first.UseNgenImages);
      Assert.Equal(new[] {"*"}, first.CoverageFilters.IncludeFilters.Select(f => f.ModuleMask));
      Assert.Equal(3, first.AttributeFilters.ExcludeFilters.Count);

      shell.Settings.SetValue((JetBrains.dotCover.Interactive.Core.Settings.Model.Interface.GeneralSettingsKey s) => s.UseNGenImages, false);
      Assert.Equal(1, reconfigurations);
      shell.Threading.Dispatcher.Invoke("exclude", () => shell.Get<JetBrains.dotCover.Interactive.Core.FilterManagement.Model.Interface.IFilterSettingsAccessor>()
        .AddExcludeCoverageFilters(new[] {new JetBrains.dotCover.Workspace.Contract.Filtering.CoverageFilter("Tests")}));
      Assert.Equal(2, reconfigurations);
      var second = Configure();
      Assert.False(second.UseNgenImages);
      Assert.Equal(new[] {"Tests"}, second.CoverageFilters.ExcludeFilters.Select(f => f.ModuleMask));
    }

    [Fact]
    public async Task TheBuildOfContinuousTestingPicksItsProjectsWaitsForARunningBuildAndStartsOnce()
    {
      using var shell = new CoverageShell();
      var (tests, app, other) = (new Project("Tests", false, FileSystemPath.Parse("/o/Tests.dll")), new Project("App", false, FileSystemPath.Parse("/o/App.dll")),
        new Project("Other", false, FileSystemPath.Parse("/o/Other.dll")));
      foreach (var project in new[] {tests, app, other})
        project.TargetFrameworks.Add(JetBrains.Util.Dotnet.TargetFrameworkIds.TargetFrameworkId.Create("net8.0"));
      var solution = shell.OpenSolution(new Solution(FileSystemPath.Parse("/s/A.sln"), new IProject[] {tests, app, other}));
      var session = new UnitTestSession(shell.Lifetime, "S", new UnitTestElement("T1", tests));
      var builder = solution.GetComponent<SolutionBuilder>();
      var ownBuilds = solution.GetComponent<IContinuousTestingOwnBuildsRegistry>();
      shell.Threading.Dispatcher.Invoke("exclude", () => shell.Get<JetBrains.dotCover.Interactive.Core.FilterManagement.Model.Interface.IFilterSettingsAccessor>()
        .AddExcludeCoverageFilters(new[] {new JetBrains.dotCover.Workspace.Contract.Filtering.CoverageFilter("Oth*")}));
      BuildStarter Starter() => new BuildStarter(shell.Lifetime, solution.GetComponent<ISolution>(), new IUnitTestSession[] {session},
        solution.GetComponent<IUnitTestingFiltersProvider>(), builder, new SolutionBuilderRequestAdvancedSettings(), ownBuilds,
        new IContinuousTestingBuildHelper[0], solution.GetComponent<ISolutionCoverageMissingCoverageInfoTracker>(), shell.Settings, shell.Get<JetBrains.Application.Threading.IShellLocks>(), null);
      Task<IProject[]> Build(BuildStarter starter) => starter.GetOrCreateStartBuildTask().ContinueWith(t =>
      {
        t.Result.Finish();
        return t.Result.Projects;
      });

      // Without coverage info and without a covering session only the test projects are built.
      Assert.Equal(new[] {tests}, await Build(Starter()));
      session.ContinuousTestingMode.Value = DotCoverContinuousTestingModes.CoverNewAndOutdated;
      Assert.Equal(new[] {"App", "Tests"}, (await Build(Starter())).Select(p => p.Name).OrderBy(n => n));
      shell.Settings.SetValue((ContinuousTestingSettings s) => s.BuildMode, ContinuousTestingBuildMode.TestProjects);
      Assert.Equal(new[] {tests}, await Build(Starter()));

      shell.Settings.SetValue((ContinuousTestingSettings s) => s.BuildMode, ContinuousTestingBuildMode.WholeSolution);
      var running = builder.CreateBuildRequest(BuildSessionTarget.Build, null, SolutionBuilderRequestSilentMode.Silent, new SolutionBuilderRequestAdvancedSettings());
      builder.ExecuteBuildRequest(running);
      var starter = Starter();
      var started = starter.GetOrCreateStartBuildTask();
      Thread.Sleep(100);
      Assert.False(started.IsCompleted);
      running.Finish();
      var own = await started.WaitAsync(TimeSpan.FromSeconds(10));
      Assert.Null(own.Projects);
      Assert.Same(started, starter.GetOrCreateStartBuildTask());
      Assert.True(ownBuilds.IsOwnBuild(own) && !ownBuilds.IsOwnBuild(running));
      Assert.Equal(new[] {running, own}, builder.Executed.Skip(builder.Executed.Count - 2));

      // A launch cancelled while its build runs aborts that build.
      using var cancellation = new CancellationTokenSource();
      var stage = new BuildingContinuousTestingBuildStage(new UnitTestLaunch(), starter, builder, shell.Threading);
      var waiting = stage.Run(cancellation.Token);
      cancellation.Cancel();
      await Assert.ThrowsAsync<OperationCanceledException>(() => waiting.WaitAsync(TimeSpan.FromSeconds(10)));
      Assert.True(own.IsAborted);
    }

    private class Strategy : IMsTestMetroStrategy { }

    private class Run : IUnitTestRun
    {
      public IUnitTestRunStrategy RunStrategy { get; init; }
    }

    private class Host : IHostProvider, ITaskRunnerHostController
    {
      public List<string> Calls { get; } = new List<string>();
      public string ID => "Cover";
      public HostProviderAvailability GetAvailability() => HostProviderAvailability.Available;
      public HostProviderAvailability GetAvailability(IUnitTestElement element) => HostProviderAvailability.Nonexistent;
      public bool SuppressBuild() => false;
      public ITaskRunnerHostController CreateHostController(IUnitTestLaunch launch) => this;
      public string HostId => "CoverHost";
      public void SupplementContainer(ComponentContainer container) { }
      public Type[] GetSupplementaryContainerAttributeTypes() => new Type[0];
      public Task AfterLaunchStarted() => Task.CompletedTask;
      public Task BeforeLaunchFinished() => Task.CompletedTask;
      public ClientControllerInfo GetClientControllerInfo(IUnitTestRun run) => null;
      public Task PrepareForRun(IUnitTestRun run) { Calls.Add("prepare"); return Task.CompletedTask; }
      public Task CleanupAfterRun(IUnitTestRun run) => Task.CompletedTask;
      public void Cancel(IUnitTestRun run) { }
      public void Abort(IUnitTestRun run) { }
      public IPreparedProcess StartProcess(ProcessStartInfo startInfo, IUnitTestRun run, ILogger logger) => null;
    }

    [Fact]
    public async Task TheContinuousTestingHostWaitsForTheBuildBeforeTheOtherStagesAndRefusesWindowsStoreRuns()
    {
      using var shell = new CoverageShell();
      var solution = shell.OpenSolution(new Solution(FileSystemPath.Parse("/s/A.sln"), new IProject[0]));
      var inner = new Host();
      var provider = new ContinuousTestingHostProvider(inner, shell.Settings, null, null);
      var launch = new UnitTestLaunch();
      var host = provider.CreateHostController(launch);
      Assert.True(provider.SuppressBuild());
      Assert.Equal(("Cover", "CoverHost"), (provider.ID, host.HostId));

      var launchContainer = new ComponentContainer(shell.Lifetime, "Launch");
      launchContainer.ChainTo(solution);
      launchContainer.Register(launch);
      foreach (var stage in new[] {typeof(RefreshProjectPropertiesStage), typeof(DiscoveryStage), typeof(BuildPipelineStage), typeof(ApplyRulesStage), typeof(RunTestsStage), typeof(FinishLaunchStage)})
        typeof(ComponentContainer).GetMethod(nameof(ComponentContainer.Register), new Type[0]).MakeGenericMethod(stage).Invoke(launchContainer, null);
      host.SupplementContainer(launchContainer);
      Assert.Equal(new[] {typeof(ContinuousTestingLaunchComponentAttribute)}, host.GetSupplementaryContainerAttributeTypes());
      launchContainer.RegisterCatalog<ContinuousTestingLaunchComponentAttribute>(shell.Get<IPartCatalogSet>());
      launchContainer.Compose();
      var stages = launchContainer.GetComponent<ContinuousTestingLaunchStagesProvider>().GetStages(launch).ToList();
      Assert.Equal(new[] {typeof(TrackingContinuousTestingBuildStage), typeof(RefreshProjectPropertiesStage), typeof(DiscoveryStage), typeof(BuildPipelineStage),
        typeof(ApplyRulesStage), typeof(RunTestsStage), typeof(FinishLaunchStage)}, stages.Select(stage => stage.GetType()));

      // The build stage waits for the running build and fails when it is aborted.
      var builder = solution.GetComponent<SolutionBuilder>();
      var build = builder.CreateBuildRequest(BuildSessionTarget.Build, new IProject[0], SolutionBuilderRequestSilentMode.Silent, new SolutionBuilderRequestAdvancedSettings());
      builder.ExecuteBuildRequest(build);
      var waiting = stages[0].Run(CancellationToken.None);
      Assert.False(waiting.IsCompleted);
      build.Abort();
      await Assert.ThrowsAsync<OperationCanceledException>(() => waiting);
      await stages[0].Run(CancellationToken.None);

      shell.Settings.SetValue((ContinuousTestingSettings s) => s.ShadowCopyAllFiles, true);
      await host.AfterLaunchStarted();
      Assert.Equal(ShadowCopyOption.External, launch.Settings.TestRunner.ShadowCopy.Value);
      await host.PrepareForRun(new Run());
      await Assert.ThrowsAsync<NotSupportedException>(() => host.PrepareForRun(new Run {RunStrategy = new Strategy()}));
      Assert.Equal(new[] {"prepare"}, inner.Calls);
    }
  }
}
