// Stand-in for the IDE's unit-test framework and solution builder: sessions, elements, results, launches and their stages, host providers and controllers, build requests (JetBrains.ReSharper.UnitTestFramework.*, JetBrains.ReSharper.TaskRunnerFramework, JetBrains.ProjectModel.Features.SolutionBuilders)
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.TaskRunnerFramework;
using JetBrains.ReSharper.UnitTestFramework.ContinuousTesting;
using JetBrains.ReSharper.UnitTestFramework.Launch;
using JetBrains.ReSharper.UnitTestFramework.Session;
using JetBrains.Util;

namespace JetBrains.ReSharper.TaskRunnerFramework
{
  public class UnitTestPersistentElementId : IEquatable<UnitTestPersistentElementId>
  {
    public UnitTestPersistentElementId(string id)
    {
      Id = id;
    }

    public string Id { get; }

    public bool Equals(UnitTestPersistentElementId other) => other is not null && Id == other.Id;
    public override bool Equals(object obj) => Equals(obj as UnitTestPersistentElementId);
    public override int GetHashCode() => Id.GetHashCode();
    public override string ToString() => Id;
  }

  public interface IPreparedProcess
  {
  }
}

namespace JetBrains.ReSharper.UnitTestFramework
{
  public class UnitTestElementId
  {
    public UnitTestElementId(UnitTestPersistentElementId persistentId, IProject project)
    {
      PersistentId = persistentId;
      Project = project;
    }

    public UnitTestPersistentElementId PersistentId { get; }
    public IProject Project { get; }

    public static explicit operator string(UnitTestElementId id) => id.PersistentId.Id;

    /// <summary>
    /// The id with its project: the same test built in two projects has two ids.
    /// </summary>
    public override string ToString() => (Project?.Name ?? "") + "::" + PersistentId.Id;
  }

  public class UnitTestNamespace
  {
    public UnitTestNamespace(string qualifiedName) => QualifiedName = qualifiedName;
    public string QualifiedName { get; }
  }

  public interface IUnitTestElement
  {
    UnitTestElementId Id { get; }
    string ShortName { get; }
    IEnumerable<IUnitTestElement> Children { get; }
  }

  /// <summary>
  /// A test or a group of tests of a project.
  /// </summary>
  public class UnitTestElement : IUnitTestElement
  {
    public UnitTestElement(string id, IProject project, params IUnitTestElement[] children)
    {
      Id = new UnitTestElementId(new UnitTestPersistentElementId(id), project);
      ShortName = id.Split('.').Last();
      Children = children;
    }

    public UnitTestElementId Id { get; }
    public string ShortName { get; }
    public IEnumerable<IUnitTestElement> Children { get; }
    public IUnitTestRunStrategy RunStrategy { get; init; }

    public override string ToString() => Id.PersistentId.Id;
  }

  public static class UnitTestElementEx
  {
    /// <summary>
    /// The id up to its last dot.
    /// </summary>
    public static UnitTestNamespace GetNamespace(this IUnitTestElement element)
    {
      var id = element.Id.PersistentId.Id;
      return new UnitTestNamespace(id.Contains('.') ? id.Substring(0, id.LastIndexOf('.')) : "");
    }

    public static string GetPresentation(this IUnitTestElement element, IUnitTestElement parent, bool full) => element.ShortName;
  }

  [Flags]
  public enum UnitTestStatus
  {
    Unknown = 0,
    Success = 1,
    Failed = 2
  }

  public static class UnitTestStatusEx
  {
    public static UnitTestResultStatus GetResultStatus(this UnitTestStatus status) =>
      status.HasFlag(UnitTestStatus.Failed) ? UnitTestResultStatus.Failed : status.HasFlag(UnitTestStatus.Success) ? UnitTestResultStatus.Success : UnitTestResultStatus.Unknown;
  }

  /// <summary>
  /// What the last run of a test gave, and whether the code changed since.
  /// </summary>
  public class UnitTestResult
  {
    public UnitTestResult(UnitTestStatus status, bool outdated, string shortMessage)
    {
      Status = status;
      Outdated = outdated;
      ShortMessage = shortMessage;
    }

    public UnitTestStatus Status { get; }
    public bool Outdated { get; }
    public string ShortMessage { get; }
  }

  /// <summary>
  /// The read lock of the test model.
  /// </summary>
  public static class UT
  {
    public static IDisposable ReadLock() => JetBrains.ReSharper.Resources.Shell.ReadLockCookie.Create();
  }

  public interface IUnitTestRunStrategy { }

  public interface IMsTestMetroStrategy : IUnitTestRunStrategy { }

  public enum UnitTestResultStatus
  {
    Unknown,
    Success,
    Failed,
    Outdated
  }

  public interface IUnitTestResultManager
  {
    void MarkOutdated(IUnitTestElement element);
    UnitTestResultStatus GetResult(IUnitTestElement element);
    UnitTestResult GetResult(IUnitTestElement element, JetBrains.ReSharper.UnitTestFramework.Session.IUnitTestSession session);
  }

  /// <summary>
  /// The results of the tests: what each run gave, and which are outdated since.
  /// </summary>
  [SolutionComponent]
  public class UnitTestResultManager : IUnitTestResultManager
  {
    private readonly Dictionary<IUnitTestElement, (UnitTestResultStatus Status, string Message)> myResults = new Dictionary<IUnitTestElement, (UnitTestResultStatus, string)>();
    private readonly HashSet<IUnitTestElement> myOutdated = new HashSet<IUnitTestElement>();

    public void SetResult(IUnitTestElement element, UnitTestResultStatus status, string message = null)
    {
      lock (myResults)
      {
        myResults[element] = (status, message);
        myOutdated.Remove(element);
      }
    }

    public void MarkOutdated(IUnitTestElement element)
    {
      lock (myResults)
        myOutdated.Add(element);
    }

    public UnitTestResultStatus GetResult(IUnitTestElement element)
    {
      lock (myResults)
        return myOutdated.Contains(element) ? UnitTestResultStatus.Outdated : myResults.TryGetValue(element, out var result) ? result.Status : UnitTestResultStatus.Unknown;
    }

    public UnitTestResult GetResult(IUnitTestElement element, JetBrains.ReSharper.UnitTestFramework.Session.IUnitTestSession session)
    {
      lock (myResults)
      {
        var (status, message) = myResults.TryGetValue(element, out var result) ? result : (UnitTestResultStatus.Unknown, null);
        return new UnitTestResult(status == UnitTestResultStatus.Failed ? UnitTestStatus.Failed : status == UnitTestResultStatus.Success ? UnitTestStatus.Success : UnitTestStatus.Unknown,
          myOutdated.Contains(element), message);
      }
    }
  }

  public interface IUnitTestElementManager
  {
    IEnumerable<IUnitTestElement> GetElementsByPersistentIds(IEnumerable<UnitTestPersistentElementId> ids);
  }

  /// <summary>
  /// The tests of the solution, found by their ids.
  /// </summary>
  [SolutionComponent]
  public class UnitTestElementManager : IUnitTestElementManager
  {
    public List<IUnitTestElement> Elements { get; } = new List<IUnitTestElement>();

    public IEnumerable<IUnitTestElement> GetElementsByPersistentIds(IEnumerable<UnitTestPersistentElementId> ids)
    {
      var wanted = ids.ToHashSet();
      return Elements.SelectMany(element => Flatten(element)).Where(element => wanted.Contains(element.Id.PersistentId)).ToList();
    }

    private static IEnumerable<IUnitTestElement> Flatten(IUnitTestElement element) => new[] {element}.Concat(element.Children.SelectMany(Flatten));
  }

  public interface IUnitTestSessionRepository
  {
    ISignal<IUnitTestSession> SessionCreated { get; }
  }

  [SolutionComponent]
  public class UnitTestSessionRepository : IUnitTestSessionRepository
  {
    public UnitTestSessionRepository(Lifetime lifetime)
    {
      SessionCreated = new Signal<IUnitTestSession>(lifetime, "UnitTestSessionRepository.SessionCreated");
    }

    public List<IUnitTestSession> Sessions { get; } = new List<IUnitTestSession>();

    public ISignal<IUnitTestSession> SessionCreated { get; }

    public void Add(IUnitTestSession session)
    {
      Sessions.Add(session);
      SessionCreated.Fire(session);
    }
  }

  public enum HostProviderAvailability
  {
    Available,
    Nonexistent
  }

  public interface IHostProvider
  {
    string ID { get; }
    HostProviderAvailability GetAvailability();
    HostProviderAvailability GetAvailability(IUnitTestElement element);
    bool SuppressBuild();
    ITaskRunnerHostController CreateHostController(IUnitTestLaunch launch);
  }

  /// <summary>
  /// A host that runs tests in a runner process of this machine; keeps each run it prepared.
  /// </summary>
  public abstract class PreparingHostProvider : IHostProvider
  {
    public List<IUnitTestRun> PreparedRuns { get; } = new List<IUnitTestRun>();
    public abstract string ID { get; }
    public HostProviderAvailability GetAvailability() => HostProviderAvailability.Available;
    public HostProviderAvailability GetAvailability(IUnitTestElement element) => HostProviderAvailability.Available;
    public bool SuppressBuild() => false;
    public ITaskRunnerHostController CreateHostController(IUnitTestLaunch launch) => new Controller(this);

    private class Controller : ITaskRunnerHostController
    {
      private readonly PreparingHostProvider myProvider;

      public Controller(PreparingHostProvider provider) => myProvider = provider;

      public string HostId => myProvider.ID;
      /// <summary>
      /// This stub adds nothing to the launch container, so a launch composes only what the launch
      /// manager registers itself, together with the catalogs of the attribute types, which this
      /// stub leaves empty.
      /// </summary>
      public void SupplementContainer(ComponentContainer container) { }
      public Type[] GetSupplementaryContainerAttributeTypes() => new Type[0];
      public Task AfterLaunchStarted() => Task.CompletedTask;
      public Task BeforeLaunchFinished() => Task.CompletedTask;
      public ClientControllerInfo GetClientControllerInfo(IUnitTestRun run) => new ClientControllerInfo();

      public Task PrepareForRun(IUnitTestRun run)
      {
        lock (myProvider.PreparedRuns)
          myProvider.PreparedRuns.Add(run);
        return Task.CompletedTask;
      }

      public Task CleanupAfterRun(IUnitTestRun run) => Task.CompletedTask;
      public void Cancel(IUnitTestRun run) { }
      public void Abort(IUnitTestRun run) { }
      public IPreparedProcess StartProcess(ProcessStartInfo startInfo, IUnitTestRun run, ILogger logger) => throw new NotImplementedException();
    }
  }

  /// <summary>
  /// The framework's own host.
  /// </summary>
  [SolutionComponent]
  public class RunHostProvider : PreparingHostProvider
  {
    public override string ID => "Run";
  }

  /// <summary>
  /// The coverage engine's host, which runs tests under coverage.
  /// </summary>
  [SolutionComponent]
  public class CoverHostProvider : PreparingHostProvider
  {
    public override string ID => "Cover";
  }
}

namespace JetBrains.ReSharper.UnitTestFramework.ContinuousTesting
{
  public class ContinuousTestingMode
  {
    public ContinuousTestingMode(string id, string presentableName)
    {
      Id = id;
      PresentableName = presentableName;
    }

    public static readonly ContinuousTestingMode Off = new ContinuousTestingMode("Off", "Off");

    public string Id { get; }
    public string PresentableName { get; }

    public override string ToString() => PresentableName;
  }

  /// <summary>
  /// Gives a launch of a session in continuous testing the host provider it runs with, made around the regular one.
  /// </summary>
  public interface IContinuousTestingHostProviderFactory
  {
    IHostProvider GetHostProvider(JetBrains.ReSharper.UnitTestFramework.Session.IUnitTestSession session, IHostProvider hostProvider);
  }
}

namespace JetBrains.ReSharper.UnitTestFramework.Session
{
  public interface IUnitTestSession
  {
    string Id { get; }
    Lifetime Lifetime { get; }
    IProperty<string> Name { get; }
    IEnumerable<IUnitTestElement> Elements { get; }
    IProperty<bool> ContinuousTestingIsOn { get; }
    IProperty<ContinuousTestingMode> ContinuousTestingMode { get; }
    IProperty<bool> IsIdle { get; }
    IProperty<IUnitTestLaunch> Launch { get; }
  }

  public class UnitTestSession : IUnitTestSession
  {
    public UnitTestSession(Lifetime lifetime, string name, params IUnitTestElement[] elements)
    {
      Lifetime = lifetime;
      Name = new Property<string>(lifetime, "UnitTestSession.Name", name);
      Elements = new System.Collections.ObjectModel.ObservableCollection<IUnitTestElement>(elements);
    }

    public string Id => Name.Value;
    public Lifetime Lifetime { get; }
    public IProperty<string> Name { get; }
    public System.Collections.ObjectModel.ObservableCollection<IUnitTestElement> Elements { get; }
    IEnumerable<IUnitTestElement> IUnitTestSession.Elements => Elements;
    public IProperty<bool> ContinuousTestingIsOn { get; } = new Property<bool>("UnitTestSession.ContinuousTestingIsOn") {Value = false};
    public IProperty<ContinuousTestingMode> ContinuousTestingMode { get; } = new Property<ContinuousTestingMode>("UnitTestSession.ContinuousTestingMode") {Value = ContinuousTesting.ContinuousTestingMode.Off};
    public IProperty<bool> IsIdle { get; } = new Property<bool>("UnitTestSession.IsIdle") {Value = true};
    public IProperty<IUnitTestLaunch> Launch { get; } = new Property<IUnitTestLaunch>("UnitTestSession.Launch");
  }

}

namespace JetBrains.ReSharper.UnitTestFramework.Launch
{
  public interface IUnitTestRun
  {
    IUnitTestRunStrategy RunStrategy { get; }
  }

  /// <summary>
  /// The tests of a launch that run with one strategy.
  /// </summary>
  public class UnitTestRun : IUnitTestRun
  {
    public UnitTestRun(IUnitTestRunStrategy runStrategy, IUnitTestElement[] elements)
    {
      RunStrategy = runStrategy;
      Elements = elements;
    }

    public IUnitTestRunStrategy RunStrategy { get; }
    public IUnitTestElement[] Elements { get; }
  }

  public class ClientControllerInfo
  {
  }

  public interface ITaskRunnerHostController
  {
    string HostId { get; }
    void SupplementContainer(ComponentContainer container);
    Type[] GetSupplementaryContainerAttributeTypes();
    Task AfterLaunchStarted();
    Task BeforeLaunchFinished();
    ClientControllerInfo GetClientControllerInfo(IUnitTestRun run);
    Task PrepareForRun(IUnitTestRun run);
    Task CleanupAfterRun(IUnitTestRun run);
    void Cancel(IUnitTestRun run);
    void Abort(IUnitTestRun run);
    IPreparedProcess StartProcess(ProcessStartInfo startInfo, IUnitTestRun run, ILogger logger);
  }

  public enum ShadowCopyOption
  {
    None,
    Internal,
    External
  }

  public class TestRunnerSettings
  {
    public IProperty<ShadowCopyOption> ShadowCopy { get; } = new Property<ShadowCopyOption>("TestRunner.ShadowCopy") {Value = ShadowCopyOption.Internal};
  }

  public class LaunchSettings
  {
    public TestRunnerSettings TestRunner { get; } = new TestRunnerSettings();
  }

  public interface IUnitTestLaunch
  {
    LaunchSettings Settings { get; }
    void Abort();
  }

  /// <summary>
  /// A launch of some tests, one run per run strategy; keeps the stages it ran, in order.
  /// </summary>
  public class UnitTestLaunch : IUnitTestLaunch
  {
    private readonly CancellationTokenSource myCancellation = new CancellationTokenSource();

    public UnitTestLaunch(IUnitTestElement[] elements)
    {
      Elements = elements;
      Runs = elements.GroupBy(element => (element as UnitTestElement)?.RunStrategy).Select(run => new UnitTestRun(run.Key, run.ToArray())).ToArray();
    }

    public IUnitTestElement[] Elements { get; }
    public UnitTestRun[] Runs { get; }
    public List<Stages.IUnitTestLaunchStage> Stages { get; } = new List<Stages.IUnitTestLaunchStage>();
    public Task Completion { get; internal set; } = Task.CompletedTask;
    public CancellationToken Cancellation => myCancellation.Token;
    public LaunchSettings Settings { get; } = new LaunchSettings();
    public void Abort() => myCancellation.Cancel();
  }
}

namespace JetBrains.ReSharper.UnitTestFramework.Launch
{
  using JetBrains.ReSharper.UnitTestFramework.Session;

  /// <summary>
  /// Launches tests of a session with a host provider; keeps each launch it was asked for.
  /// </summary>
  [SolutionComponent]
  public class UnitTestLaunchManager
  {
    private readonly Lifetime myLifetime;
    private readonly ComponentContainer mySolution;
    private readonly JetBrains.Application.Catalogs.IPartCatalogSet myCatalogs;

    public UnitTestLaunchManager(Lifetime lifetime, ComponentContainer solution, JetBrains.Application.Catalogs.IPartCatalogSet catalogs)
    {
      myLifetime = lifetime;
      mySolution = solution;
      myCatalogs = catalogs;
    }

    public List<(IUnitTestSession Session, IUnitTestElement[] Elements, string HostProviderId)> Launched { get; } = new List<(IUnitTestSession, IUnitTestElement[], string)>();

    /// <summary>
    /// Runs the launch when the solution has a host provider of that id; a session in continuous testing gets its host provider from continuous testing.
    /// </summary>
    public UnitTestLaunch Launch(IUnitTestSession session, IEnumerable<IUnitTestElement> elements, string hostProviderId)
    {
      var launch = new UnitTestLaunch(elements.ToArray());
      Launched.Add((session, launch.Elements, hostProviderId));
      var hostProvider = mySolution.GetComponent<IEnumerable<IHostProvider>>().SingleOrDefault(provider => provider.ID == hostProviderId);
      if (hostProvider != null && session.ContinuousTestingIsOn.Value)
        hostProvider = mySolution.GetComponent<IContinuousTestingHostProviderFactory>().GetHostProvider(session, hostProvider);
      if (hostProvider != null)
        launch.Completion = Run(launch, hostProvider);
      return launch;
    }

    /// <summary>
    /// Composes the launch's components with those of the attributes its host controller names, then runs its stages in order.
    /// </summary>
    private async Task Run(UnitTestLaunch launch, IHostProvider hostProvider)
    {
      using var lifetime = new LifetimeDefinition(myLifetime);
      var controller = hostProvider.CreateHostController(launch);
      var container = new ComponentContainer(lifetime.Lifetime, "Launch");
      container.ChainTo(mySolution);
      container.Register(launch);
      container.Register(hostProvider);
      container.Register(controller);
      container.Register<Stages.RefreshProjectPropertiesStage>();
      container.Register<Stages.DiscoveryStage>();
      container.Register<Stages.BuildPipelineStage>();
      container.Register<Stages.ApplyRulesStage>();
      container.Register<Stages.RunTestsStage>();
      container.Register<Stages.FinishLaunchStage>();
      container.Register<Stages.DefaultUnitTestLaunchStagesProvider>();
      controller.SupplementContainer(container);
      foreach (var attributeType in controller.GetSupplementaryContainerAttributeTypes())
        container.RegisterCatalog(attributeType, myCatalogs);
      container.Compose();
      await controller.AfterLaunchStarted();
      foreach (var stage in container.GetComponent<Stages.DefaultUnitTestLaunchStagesProvider>().GetStages(launch))
      {
        launch.Stages.Add(stage);
        await stage.Run(launch.Cancellation);
      }
      await controller.BeforeLaunchFinished();
    }
  }
}

namespace JetBrains.ReSharper.UnitTestFramework.Launch.Stages
{
  using JetBrains.ProjectModel.Features.SolutionBuilders;

  public interface IUnitTestLaunchStage
  {
    Task Run(CancellationToken cancellationToken);
  }

  /// <summary>
  /// A stage of a launch that has nothing to do in this host.
  /// </summary>
  public abstract class UnitTestLaunchStage : IUnitTestLaunchStage
  {
    public virtual Task Run(CancellationToken cancellationToken) => Task.CompletedTask;
  }

  public class RefreshProjectPropertiesStage : UnitTestLaunchStage { }
  public class DiscoveryStage : UnitTestLaunchStage { }
  public class ApplyRulesStage : UnitTestLaunchStage { }
  public class FinishLaunchStage : UnitTestLaunchStage { }

  /// <summary>
  /// Builds the projects of the launch's tests, unless its host provider builds them its own way.
  /// </summary>
  public class BuildPipelineStage : UnitTestLaunchStage
  {
    private readonly UnitTestLaunch myLaunch;
    private readonly IHostProvider myHostProvider;
    private readonly ISolutionBuilder mySolutionBuilder;

    public BuildPipelineStage(UnitTestLaunch launch, IHostProvider hostProvider, ISolutionBuilder solutionBuilder)
    {
      myLaunch = launch;
      myHostProvider = hostProvider;
      mySolutionBuilder = solutionBuilder;
    }

    public override async Task Run(CancellationToken cancellationToken)
    {
      if (myHostProvider.SuppressBuild())
        return;
      var request = mySolutionBuilder.CreateBuildRequest(BuildSessionTarget.Build, myLaunch.Elements.Select(element => element.Id.Project).Distinct().ToArray(),
        SolutionBuilderRequestSilentMode.Silent, new SolutionBuilderRequestAdvancedSettings());
      var finished = new TaskCompletionSource<bool>();
      request.ContinueWith(request.Lifetime, built => finished.TrySetResult(!built.IsAborted));
      mySolutionBuilder.ExecuteBuildRequest(request);
      if (!await finished.Task)
        throw new OperationCanceledException("The build was aborted");
    }
  }

  /// <summary>
  /// Prepares each run of the launch in its host and cleans up after it; the tests of a run that the host refuses fail with its message.
  /// </summary>
  public class RunTestsStage : UnitTestLaunchStage
  {
    private readonly UnitTestLaunch myLaunch;
    private readonly ITaskRunnerHostController myHostController;
    private readonly UnitTestResultManager myResults;

    public RunTestsStage(UnitTestLaunch launch, ITaskRunnerHostController hostController, UnitTestResultManager results)
    {
      myLaunch = launch;
      myHostController = hostController;
      myResults = results;
    }

    public override async Task Run(CancellationToken cancellationToken)
    {
      foreach (var run in myLaunch.Runs)
        try
        {
          // The stub's preparing controller only records the run and returns, so no test is
          // executed and no result is set for it; only a NotSupportedException from PrepareForRun
          // or CleanupAfterRun leaves a result, a failure for each test of that run.
          await myHostController.PrepareForRun(run);
          await myHostController.CleanupAfterRun(run);
        }
        catch (NotSupportedException e)
        {
          foreach (var element in run.Elements)
            myResults.SetResult(element, UnitTestResultStatus.Failed, e.Message);
        }
    }
  }

  /// <summary>
  /// The stages of a launch, in order, from the launch's container.
  /// </summary>
  public class DefaultUnitTestLaunchStagesProvider
  {
    private readonly IComponentContainer myContainer;

    public DefaultUnitTestLaunchStagesProvider(IComponentContainer container)
    {
      myContainer = container;
    }

    public virtual IEnumerable<IUnitTestLaunchStage> GetStages(IUnitTestLaunch launch)
    {
      yield return myContainer.GetComponent<RefreshProjectPropertiesStage>();
      yield return myContainer.GetComponent<DiscoveryStage>();
      yield return myContainer.GetComponent<BuildPipelineStage>();
      yield return myContainer.GetComponent<ApplyRulesStage>();
      yield return myContainer.GetComponent<RunTestsStage>();
      yield return myContainer.GetComponent<FinishLaunchStage>();
    }
  }
}

namespace JetBrains.ReSharper.UnitTestFramework.Strategy
{
  public class TaskRunnerRuntimeEnvironment
  {
    public TaskRunnerRuntimeEnvironment(string targetFramework)
    {
      TargetFramework = targetFramework;
    }

    public string TargetFramework { get; }
  }
}

namespace JetBrains.ReSharper.UnitTestFramework.Elements { internal static class NamespaceAnchor { } }

namespace JetBrains.ProjectModel.Features.SolutionBuilders
{
  public enum BuildSessionTarget
  {
    Build,
    Rebuild
  }

  public enum SolutionBuilderRequestSilentMode
  {
    Report,
    Silent
  }

  public class SolutionBuilderRequestAdvancedSettings
  {
  }

  /// <summary>
  /// A build of some projects, or of the whole solution when none are named; it runs until the builder finishes or aborts it.
  /// </summary>
  public class SolutionBuilderRequest
  {
    private readonly LifetimeDefinition myLifetime;
    private readonly List<Action<SolutionBuilderRequest>> myContinuations = new List<Action<SolutionBuilderRequest>>();
    private bool myFinished;

    public SolutionBuilderRequest(Lifetime parent, IProject[] projects)
    {
      myLifetime = parent.CreateNested();
      Projects = projects;
    }

    public IProject[] Projects { get; }
    public Lifetime Lifetime => myLifetime.Lifetime;
    public bool IsRunning { get; internal set; }
    public bool IsAborted { get; private set; }

    public void Abort()
    {
      IsAborted = true;
      Finish();
    }

    /// <summary>
    /// Calls the continuation once the request has finished: at once when it already has.
    /// </summary>
    public void ContinueWith(Lifetime lifetime, Action<SolutionBuilderRequest> continuation)
    {
      lock (myContinuations)
        if (!myFinished && (IsRunning || myLifetime.IsAlive))
        {
          lifetime.AddBracket(() => myContinuations.Add(continuation), () => { lock (myContinuations) myContinuations.Remove(continuation); });
          return;
        }
      continuation(this);
    }

    public void Finish()
    {
      IsRunning = false;
      Action<SolutionBuilderRequest>[] continuations;
      lock (myContinuations)
      {
        myFinished = true;
        continuations = myContinuations.ToArray();
      }
      foreach (var continuation in continuations)
        continuation(this);
      myLifetime.Terminate();
    }
  }

  public interface ISolutionBuilder
  {
    SolutionBuilderRequest TryGetCurrentRunningRequest();
    SolutionBuilderRequest CreateBuildRequest(BuildSessionTarget target, IProject[] projects, SolutionBuilderRequestSilentMode silentMode, SolutionBuilderRequestAdvancedSettings settings);
    void ExecuteBuildRequest(SolutionBuilderRequest request);
  }

  /// <summary>
  /// Runs one build request at a time; keeps each it was asked to run.
  /// </summary>
  [SolutionComponent]
  public class SolutionBuilder : ISolutionBuilder
  {
    private readonly Lifetime myLifetime;

    public SolutionBuilder(Lifetime lifetime)
    {
      myLifetime = lifetime;
    }

    public List<SolutionBuilderRequest> Executed { get; } = new List<SolutionBuilderRequest>();

    public SolutionBuilderRequest TryGetCurrentRunningRequest() => Executed.LastOrDefault(request => request.IsRunning);

    /// <summary>
    /// The target, silent mode and advanced settings are ignored here, so a Rebuild request and a
    /// Build request come out the same. The request keeps only the projects and a lifetime nested
    /// in the builder's own lifetime.
    /// </summary>
    public SolutionBuilderRequest CreateBuildRequest(BuildSessionTarget target, IProject[] projects, SolutionBuilderRequestSilentMode silentMode, SolutionBuilderRequestAdvancedSettings settings) =>
      new SolutionBuilderRequest(myLifetime, projects);

    public void ExecuteBuildRequest(SolutionBuilderRequest request)
    {
      request.IsRunning = true;
      Executed.Add(request);
    }
  }
}
