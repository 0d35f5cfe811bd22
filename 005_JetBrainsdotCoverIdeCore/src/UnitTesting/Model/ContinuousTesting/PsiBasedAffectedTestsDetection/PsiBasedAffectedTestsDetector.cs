/*
 * Marks tests outdated when PSI changes touch code that the latest coverage snapshot shows those
 * tests cover. While a coverage workspace exists and UsePsiBasedChangesDetection is true, each
 * changed SourceCodeInfo is queued in myUnprocessedSourceCodeInfo and a grouping event is fired.
 * After the 300 ms grouping window, ProcessPsiChanges takes the batch and moves it into
 * mySourceCodeInfoInProgress. It then runs a main-guarded task that maps code to coverage nodes,
 * gathers the tests covering those nodes, and marks them and their children outdated. The
 * in-progress set is cleared on the guarded main thread when the task finishes.
 */
namespace JetBrains.dotCover.Ide.Core.UnitTesting.Model.ContinuousTesting.PsiBasedAffectedTestsDetection
{
  using System.Collections.Generic;
  using System.Linq;
  using System.Threading.Tasks;
  using JetBrains.Application.Settings;
  using JetBrains.Application.Threading;
  using JetBrains.Application.Threading.Tasks;
  using JetBrains.Common.Util;
  using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.ContinuousTesting.Settings;
  using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
  using JetBrains.dotCover.Shared.Logging;
  using JetBrains.dotCover.Workspace;
  using JetBrains.dotCover.Workspace.Contract.CoverageTreeReverseCoverage;
  using JetBrains.dotCover.Workspace.Contract.SourceCodeMapping;
  using JetBrains.Lifetimes;
  using JetBrains.ProjectModel;
  using JetBrains.ReSharper.Resources.Shell;
  using JetBrains.ReSharper.TaskRunnerFramework;
  using JetBrains.ReSharper.UnitTestFramework;
  using JetBrains.ReSharper.UnitTestFramework.Elements;
  using JetBrains.Threading;
  using JetBrains.Util;

  [SolutionComponent]
  internal class PsiBasedAffectedTestsDetector
  {
    private readonly Lifetime                                   myLifetime;
    private readonly ILogger                                    myLogger;
    private readonly ISolutionCoverageWorkspaceController       mySolutionCoverageWorkspaceController;
    private readonly IUnitTestElementManager                    myUnitTestElementManager;
    private readonly IUnitTestResultManager                     myUnitTestResultManager;
    private readonly IThreading                                 myThreading;
    /// <summary>
    /// Collects a burst of changes into one ProcessPsiChanges call, using a 300 ms window.
    /// </summary>
    private readonly GroupingEvent                              myPsiChangeDetectedGroupingEvent;

    /// <summary>
    /// Not readonly because ProcessPsiChanges swaps in a fresh set for each batch.
    /// </summary>
    private JetHashSet<SourceCodeInfo>                          myUnprocessedSourceCodeInfo;
    /// <summary>
    /// Holds the batch under processing, so the same code info is not queued again until that
    /// batch's task completes.
    /// </summary>
    private readonly JetHashSet<SourceCodeInfo>                 mySourceCodeInfoInProgress;

    public PsiBasedAffectedTestsDetector(Lifetime lifetime, ILogger logger, IPsiChangesNotifier psiChangesNotifier,
      ISolutionCoverageWorkspaceController solutionCoverageWorkspaceController,
      IUnitTestElementManager unitTestElementManager, IUnitTestResultManager unitTestResultManager,
      ISettingsStore settingsStore, IThreading threading)
    {
      myLifetime = lifetime;
      myLogger = logger;
      mySolutionCoverageWorkspaceController = solutionCoverageWorkspaceController;
      myUnitTestElementManager = unitTestElementManager;
      myUnitTestResultManager = unitTestResultManager;
      myThreading = threading;
      myPsiChangeDetectedGroupingEvent = threading.CreateGroupingEvent(lifetime,
        "PsiBasedAffectedTestsDetector.PsiChangeDetectedGroupingEvent", 300.Milliseconds(), ProcessPsiChanges);

      myUnprocessedSourceCodeInfo = new JetHashSet<SourceCodeInfo>();
      mySourceCodeInfoInProgress = new JetHashSet<SourceCodeInfo>();

      var settings = settingsStore.BindToContextLive(lifetime, ContextRange.ApplicationWide);
      var usePsiBasedChangesDetection = settings.GetValueProperty(lifetime, (ContinuousTestingSettings s)
        => s.UsePsiBasedChangesDetection);

      // Nests the PSI subscription inside both the workspace lifetime and the setting's
      // true-lifetime, so it stops when either ends.
      void AdviseChanges(Lifetime workspaceLifetime)
      {
        usePsiBasedChangesDetection.WhenTrue(workspaceLifetime, changesDetectionLifetime =>
        {
          psiChangesNotifier.Advise(changesDetectionLifetime, change =>
          {
            foreach (var sourceCodeInfo in change.ChangedCodeInfo)
              OnPsiChangeDetected(sourceCodeInfo);
          });
        });
      }

      // Handles a workspace that already exists at construction; BoundToWorkspace below handles
      // workspaces bound later.
      solutionCoverageWorkspaceController.TryExecuteWithWorkspace(workspace => AdviseChanges(workspace.Lifetime));

      solutionCoverageWorkspaceController.BoundToWorkspace.Advise(lifetime, workspace => AdviseChanges(workspace.Lifetime));
    }

    private void OnPsiChangeDetected(SourceCodeInfo sourceCodeInfo)
    {
      // Drops duplicates that are either waiting for the next batch or part of a batch still being
      // processed.
      if (myUnprocessedSourceCodeInfo.Contains(sourceCodeInfo) || mySourceCodeInfoInProgress.Contains(sourceCodeInfo))
        return;

      myUnprocessedSourceCodeInfo.Add(sourceCodeInfo);
      myPsiChangeDetectedGroupingEvent.FireIncomingDontProlongate();
    }

    private void ProcessPsiChanges()
    {
      // Swapping the set sends changes that arrive during processing into a new batch instead of
      // the one being read.
      var sourceCodeInfo = myUnprocessedSourceCodeInfo;
      myUnprocessedSourceCodeInfo = new JetHashSet<SourceCodeInfo>();

      mySourceCodeInfoInProgress.AddRange(sourceCodeInfo);

      var task = myThreading.Tasks.StartNew(myLifetime, Scheduling.MainGuard, () =>
      {
        var testIds = new JetHashSet<UnitTestPersistentElementId>();
        mySolutionCoverageWorkspaceController.TryExecuteWithWorkspace(workspace =>
        {
          // Without a coverage snapshot there is no reverse coverage, so testIds stays empty and
          // nothing is marked.
          if (workspace.SnapshotContainer.Value == null)
            return;

          var sourceCodeToCoverageTreeMapper = workspace.SnapshotContainer.Value
            .GetComponent<ISourceCodeToCoverageTreeMapper>();

          var coverageTreeReverseCoverageProvider = workspace.SnapshotContainer.Value
            .GetComponent<ICoverageTreeReverseCoverageProvider>();

          foreach (var info in sourceCodeInfo)
          {
            // Changed code that has no node in the coverage tree is skipped.
            var coverageNodeId = sourceCodeToCoverageTreeMapper.TryFindCoverageNode(info);
            if (coverageNodeId == null)
              continue;

            testIds.AddRange(coverageTreeReverseCoverageProvider
              .GetTestsCoveringNode(coverageNodeId).Select(sessionTestId => sessionTestId.PersistentElementId));
          }
        });

        if (testIds.IsEmpty())
          return;

        // A read lock is held while persistent ids are resolved to elements and their results are
        // marked.
        using (ReadLockCookie.Create())
        {
          var affectedTests = myUnitTestElementManager.GetElementsByPersistentIds(testIds);
          foreach (var affectedTest in affectedTests)
            affectedTest.Dfs(e => e.Children, e => myUnitTestResultManager.MarkOutdated(e));
        }
      });

      // Only a faulted task is logged.
      task.ContinueWith(t => myLogger.LogAggregatedException(t.Exception, false),
        TaskContinuationOptions.OnlyOnFaulted);
      // Has no continuation filter, so it runs however the task ends; it runs on the guarded main
      // thread scheduler, so this set is changed on the same thread as the other callbacks.
      task.ContinueWith(_ => mySourceCodeInfoInProgress.RemoveRange(sourceCodeInfo),
        myThreading.Tasks.GuardedMainThreadScheduler);
    }
  }

  /// <summary>
  /// Payload passed to psiChangesNotifier subscribers; this detector reads only ChangedCodeInfo.
  /// </summary>
  public class PsiChange
  {
    public IEnumerable<SourceCodeInfo> ChangedCodeInfo { get; }
    public IProjectFile ProjectFile { get; }

    public PsiChange(IEnumerable<SourceCodeInfo> changedCodeInfo, IProjectFile projectFile)
    {
      ChangedCodeInfo = changedCodeInfo;
      ProjectFile = projectFile;
    }
  }
}
