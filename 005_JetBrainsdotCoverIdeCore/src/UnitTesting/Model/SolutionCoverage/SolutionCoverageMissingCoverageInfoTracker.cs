/*
 * Tracks whether the bound workspace's snapshot offers reverse coverage, and which test sessions
 * contain tests that it does not cover. Update recomputes everything whenever the snapshot changes
 * or a session is created. It sets CoverageInfoExists, adjusts the session list and then fires
 * CoverageInfoChanged. The routine asks the tracker about each element and launches the uncovered
 * ones under the coverage host provider id.
 */
using System.Linq;
using System.Threading.Tasks;
using JetBrains.DataFlow;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
using JetBrains.dotCover.Workspace.Contract.CoverageTreeReverseCoverage;
using JetBrains.Lifetimes;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.Session;

namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.SolutionCoverage
{
  /// <summary>
  /// Whether the solution's coverage has a snapshot, and which sessions hold tests that no coverage
  /// info covers.
  /// </summary>
  [SolutionComponent]
  internal class SolutionCoverageMissingCoverageInfoTracker : ISolutionCoverageMissingCoverageInfoTracker
  {
    private readonly ISolutionCoverageWorkspaceController myWorkspaceController;
    private readonly ListEvents<IUnitTestSession> mySessionsWithMissingCoverageInfo;
    private readonly UnitTestSessionRepository mySessions;

    public SolutionCoverageMissingCoverageInfoTracker(Lifetime lifetime, ISolutionCoverageWorkspaceController workspaceController,
      UnitTestSessionRepository sessions)
    {
      myWorkspaceController = workspaceController;
      mySessions = sessions;
      CoverageInfoExists = new Property<bool>(lifetime, "SolutionCoverageMissingCoverageInfoTracker.CoverageInfoExists", false);
      CoverageInfoChanged = new SimpleSignal(lifetime, "SolutionCoverageMissingCoverageInfoTracker.CoverageInfoChanged");
      mySessionsWithMissingCoverageInfo = new ListEvents<IUnitTestSession>(lifetime, "SolutionCoverageMissingCoverageInfoTracker.Sessions");
      // The snapshot subscription is held under the workspace's own lifetime, so it ends together
      // with that workspace.
      workspaceController.BoundToWorkspace.Advise(lifetime, workspace =>
        workspace.SnapshotContainer.Change.Advise_HasNew(workspace.Lifetime, args => Update()));
      sessions.SessionCreated.Advise(lifetime, _ => Update());
    }

    public IProperty<bool> CoverageInfoExists { get; }

    public IReadonlyCollectionEvents<IUnitTestSession> SessionsWithMissingCoverageInfo => mySessionsWithMissingCoverageInfo;

    public ISimpleSignal CoverageInfoChanged { get; }

    public bool TestCoverageInfoIsMissing(IUnitTestSession session, IUnitTestElement element)
    {
      var reverseCoverage = GetReverseCoverage();
      // With no reverse coverage, every test counts as missing; otherwise a test is covered when
      // the covering tests of any code element include its persistent id.
      return reverseCoverage == null || !reverseCoverage.CoveringTests.Values.Any(tests => tests.Any(test => Equals(test.PersistentElementId, element.Id.PersistentId)));
    }

    /// <summary>
    /// Returns an already completed task, since Update runs directly inside the change callbacks
    /// and leaves no queued work to wait for.
    /// </summary>
    public Task WhenIdle() => Task.CompletedTask;

    private CoverageTreeReverseCoverageProvider GetReverseCoverage()
    {
      CoverageTreeReverseCoverageProvider result = null;
      // The result stays null if the callback does not run, if the snapshot has no value, or if
      // the snapshot lacks the reverse-coverage component.
      myWorkspaceController.TryExecuteWithWorkspace(workspace => result = workspace.SnapshotContainer.Value?.TryGetComponent<CoverageTreeReverseCoverageProvider>());
      return result;
    }

    private void Update()
    {
      CoverageInfoExists.Value = GetReverseCoverage() != null;
      foreach (var session in mySessions.Sessions)
      {
        // A session with no elements never counts as missing, so it is removed even when there is
        // no snapshot; with no snapshot, any session with at least one element is added.
        var missing = session.Elements.Any(element => TestCoverageInfoIsMissing(session, element));
        // The Contains check keeps a session from being listed twice across repeated updates.
        if (missing && !mySessionsWithMissingCoverageInfo.Contains(session))
          mySessionsWithMissingCoverageInfo.Add(session);
        else if (!missing)
          mySessionsWithMissingCoverageInfo.Remove(session);
      }
      CoverageInfoChanged.Fire();
    }
  }

  /// <summary>
  /// Covers the tests of a session that no coverage info covers.
  /// </summary>
  [SolutionComponent]
  internal class CoverTestsWithMissingCoverageInfoRoutine : ICoverTestsWithMissingCoverageInfoRoutine
  {
    private readonly ISolutionCoverageMissingCoverageInfoTracker myTracker;
    private readonly ReSharper.UnitTestFramework.Launch.UnitTestLaunchManager myLaunchManager;

    public CoverTestsWithMissingCoverageInfoRoutine(ISolutionCoverageMissingCoverageInfoTracker tracker, ReSharper.UnitTestFramework.Launch.UnitTestLaunchManager launchManager)
    {
      myTracker = tracker;
      myLaunchManager = launchManager;
    }

    public void Execute(IUnitTestSession session)
    {
      // ToList asks the tracker once per element before launching anything, and an empty result
      // launches nothing.
      var elements = session.Elements.Where(element => myTracker.TestCoverageInfoIsMissing(session, element)).ToList();
      if (elements.Count > 0)
        myLaunchManager.Launch(session, elements, Interface.CoverageHostProviderConstants.ProviderId);
    }
  }
}
