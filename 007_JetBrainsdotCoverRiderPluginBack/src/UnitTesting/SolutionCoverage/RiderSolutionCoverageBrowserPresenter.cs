/*
 * Connects the solution coverage workspace to the Rider protocol model behind the coverage
 * browser. The constructor publishes the id of the live solution coverage workspace and forwards
 * activation requests. It also derives a busy flag from pending operation notifications and
 * installs the save handler. Once a snapshot container exists, each chosen statistics type drives
 * the coverage tree configurator: Total selects the overall group, Session selects the active unit
 * test session group, and any other type follows the session tree selection. That selection is
 * debounced, resolved to analyzable element ids off the main thread and pushed back as the active
 * elements. Nested lifetimes (workspace, snapshot, statistics type, session, selection) end the
 * inner subscriptions whenever an outer value changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.Application.Progress;
using JetBrains.Application.Threading;
using JetBrains.Application.UI.BindableLinq.Interfaces;
using JetBrains.Application.UI.Controls.FileSystem;
using JetBrains.Application.UI.Progress;
using JetBrains.Application.UI.TreeModels.New;
using JetBrains.Collections.Viewable;
using JetBrains.Common.Util;
using JetBrains.DataFlow;
using JetBrains.dotCover.ClientCore.Workspaces.Model.Interface;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface;
using JetBrains.dotCover.Ide.Core.UnitTesting.Model.Interface.SolutionCoverage;
using JetBrains.dotCover.Interactive.Core;
using JetBrains.dotCover.Shared.Logging;
using JetBrains.dotCover.Shared.LightContainer;
using JetBrains.dotCover.Workspace;
using JetBrains.dotCover.Workspace.Contract.SnapshotCore;
using JetBrains.dotCover.Workspace.Contract.UnitTesting;
using JetBrains.Lifetimes;
using JetBrains.Platform.RdFramework.Util;
using JetBrains.ProjectModel;
using JetBrains.Rd.Tasks;
using JetBrains.ReSharper.Host.Features;
using JetBrains.ReSharper.Host.Features.UnitTesting.Elements;
using JetBrains.ReSharper.Host.Features.UnitTesting.Sessions;
using JetBrains.ReSharper.TaskRunnerFramework;
using JetBrains.ReSharper.UnitTestFramework;
using JetBrains.ReSharper.UnitTestFramework.UI.VS.ViewModels;
using JetBrains.Rider.Model;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Util.Concurrency;

namespace JetBrains.dotCover.RiderPlugin.Backend.UnitTesting.SolutionCoverage
{
  /// <summary>
  /// A solution component; every subscription made in the constructor lives as long as the
  /// constructor's lifetime.
  /// </summary>
  [SolutionComponent]
  internal class RiderSolutionCoverageBrowserPresenter
  {
    /// <summary>
    /// Parent of the transient lifetime that bounds the progress id while a snapshot is saved.
    /// </summary>
    private readonly Lifetime myLifetime;
    private readonly ILogger myLogger;
    private readonly ISolutionCoverageWorkspaceController myWorkspaceController;
    private readonly ISolutionCoverageNotificationsSink myNotificationsSink;
    private readonly ISolutionCoverageAnalyzableElementsProvider myAnalyzableElementsProvider;
    private readonly RiderUnitTestSessionConductor myUnitTestSessionConductor;
    private readonly ICommonFileDialogs myCommonFileDialogs;
    /// <summary>
    /// Runs snapshot saving as a cancelable background task with progress.
    /// </summary>
    private readonly UITaskExecutorSwitchingImplementation myUITaskExecutor;
    /// <summary>
    /// Supplies the dispatcher, grouping events and task scheduling used for selection tracking.
    /// </summary>
    private readonly IShellLocks myShellLocks;

    public RiderSolutionCoverageBrowserPresenter(Lifetime lifetime, ILogger logger, SolutionModel solutionModel,
      IWorkspacesRegistry workspacesRegistry, ISolutionCoverageWorkspaceController workspaceController,
      ISolutionCoverageBrowserActivator activator, ISolutionCoverageNotificationsSink notificationsSink,
      ISolutionCoverageAnalyzableElementsProvider analyzableElementsProvider,
      RiderUnitTestSessionConductor unitTestSessionConductor, ICommonFileDialogs commonFileDialogs,
      UITaskExecutorSwitchingImplementation uiTaskExecutor, IShellLocks shellLocks)
    {
      myLifetime = lifetime;
      myLogger = logger;
      myWorkspaceController = workspaceController;
      myNotificationsSink = notificationsSink;
      myAnalyzableElementsProvider = analyzableElementsProvider;
      myUnitTestSessionConductor = unitTestSessionConductor;
      myCommonFileDialogs = commonFileDialogs;
      myUITaskExecutor = uiTaskExecutor;
      myShellLocks = shellLocks;

      var dotCoverModel = solutionModel.GetCurrentSolution().GetDotCoverModel();
      // Cleared first so the frontend sees no workspace until a solution coverage workspace
      // appears in the registry view below.
      dotCoverModel.SolutionCoverageBrowser.WorkspaceId.Value = null;

      workspacesRegistry.Workspaces.View(lifetime, (workspaceLifetime, workspace) =>
      {
        var workspaceContext = workspace.GetComponent<IWorkspaceContext>();
        // Other kinds of workspace are skipped and never publish their id.
        if (!workspaceContext.IsSolutionCoverageWorkspace())
          return;
        dotCoverModel.SolutionCoverageBrowser.WorkspaceId.Value = workspace.GetComponent<WorkspaceId>().ToString();
        // Resets the id when this workspace's lifetime ends, so the frontend is not left holding a
        // stale id.
        workspaceLifetime.OnTermination(
          () => { dotCoverModel.SolutionCoverageBrowser.WorkspaceId.Value = null; });

        // Runs only while a snapshot container is set; a new container or a new statistics type
        // ends the previous configuration and its subscriptions.
        workspace.SnapshotContainer.WhenNotNull(workspaceLifetime, (snapshotLifetime, snapshotContainer) =>
        {
          dotCoverModel.SolutionCoverageBrowser.StatisticsType.View(snapshotLifetime,
            (typeLifetime, type) => { WhenStatisticsTypeIs(type, typeLifetime, snapshotContainer); });
        });
      });

      activator.ActivationRequested.Advise(lifetime, dotCoverModel.SolutionCoverageBrowser.ActivationRequested);

      // Counts live operation notifications only; other notification types are ignored.
      var operationsCount = new Property<int>(lifetime, "RiderSolutionCoverageBrowserPresenter.OperationsCount");
      notificationsSink.Notifications.ForEachItem(
        lifetime,
        (notificationLifetime, notification) =>
        {
          if (notification.First != NotificationType.Operation)
            return;
          operationsCount.Value++;
          // Each operation adds one when it appears and removes one when its lifetime ends. For
          // example, two overlapping operations give 1, 2, 1, 0, and IsBusy stays true until the
          // count reaches 0.
          notificationLifetime.OnTermination(() => operationsCount.Value--);
        });
      operationsCount.ForEachValue(lifetime,
        (_, count) => { dotCoverModel.SolutionCoverageBrowser.IsBusy.Value = count > 0; });

      // The frontend receives an error text, or null when the dialog was cancelled or no error was
      // recorded.
      dotCoverModel.SolutionCoverageBrowser.SaveData.Set(_ => SaveData());
    }

    private string? SaveData()
    {
      // Restricts the save dialog to the .dcvr extension.
      var fileType = ChooseFileType.Add(".dcvr", "dotCover files");

      var filePath = myCommonFileDialogs.BrowseForSaveFile("Save Coverage Snapshot As", fileType, null);
      if (filePath.IsNullOrEmpty())
        return null;

      string? errorMessage = null;

      // The result reflects whatever errorMessage holds when this call returns; a false result is
      // reported as missing external storage.
      var operationStarted = myWorkspaceController.TryExecuteWithWorkspace(
        (IWorkspace workspace) =>
      {
        var snapshotContainer = workspace.SnapshotContainer.Value;
        if (snapshotContainer == null)
        {
          errorMessage = "Snapshot is not open";
          return;
        }

        var progressTracker = workspace.GetComponent<IWorkspaceProgressTracker>();
        var snapshotSaver = snapshotContainer.GetComponent<ISnapshotSaver>();
        myUITaskExecutor.CreateExecutor(TaskThreadAffinity.BackgroundThread).ExecuteTask("Saving snapshot",
          TaskCancelable.Yes, progress =>
          {
            try
            {
              // Disposed at the end of this block, after Wait returns or throws, so the progress
              // id lasts only for this save.
              using var lifetimeDefinition = new TransientLifetime(myLifetime);
              // Wait blocks the background thread. Faults from the save arrive wrapped in
              // AggregateException, while any other exception goes to the second handler. Both
              // handlers turn the exception into the message returned to the frontend.
              snapshotSaver.SaveSnapshotAsync(filePath.FullPath,
                    progressTracker.CreateProgressId(lifetimeDefinition, progress))
                .Wait();
            }
            catch (AggregateException e)
            {
              myLogger.LogAggregatedException(e, true);
              errorMessage = ErrorsProcessingHelper.GetErrorMessageByException(e);
            }
            catch (Exception e)
            {
              myLogger.LogExceptionSilently(e);
              errorMessage = ErrorsProcessingHelper.GetErrorMessageByException(e);
            }
          });
      });
      if (!operationStarted)
        errorMessage = "External storage not found";

      return errorMessage;
    }

    /// <summary>
    /// Called once per statistics type value, with a lifetime that ends on the next value or
    /// snapshot.
    /// </summary>
    private void WhenStatisticsTypeIs(RdDotCoverCoverageTreeStatisticsType statisticsType,
      Lifetime statisticsTypeLifetime, ILightContainer snapshotContainer)
    {
      var unitTestsCoverageTreeConfigurator = snapshotContainer.GetComponent<IUnitTestsCoverageTreeConfigurator>();
      if (statisticsType == RdDotCoverCoverageTreeStatisticsType.Total)
      {
        var task = unitTestsCoverageTreeConfigurator.SetTotalGroupAsActiveAsync();
        // The continuation runs only on fault, so a successful switch logs nothing.
        task.ContinueWith(t => myLogger.LogAggregatedException(t.Exception, false), TaskContinuationOptions.OnlyOnFaulted);
        return;
      }

      // Reconfigures on each change of the active session; the session lifetime ends when the next
      // session becomes active.
      myUnitTestSessionConductor.ActiveSession.ForEachValue(statisticsTypeLifetime, (activeSessionLifetime, sessionViewModel) =>
      {
        // If something else than a RiderUnitTestSessionDescriptor is being used the user will not be presented with a good experience.
        if (!(sessionViewModel is RiderUnitTestSessionDescriptor riderSessionViewModel))
        {
          // A session that is not a Rider descriptor falls back to the session total group with a
          // null session id.
          var task = unitTestsCoverageTreeConfigurator.SetUnitTestSessionTotalGroupAsActiveAsync(null);
          task.ContinueWith(t => myLogger.LogAggregatedException(t.Exception, false), TaskContinuationOptions.OnlyOnFaulted);
          return;
        }

        // Non-"Total" statistics only make sense in unit tests context, set active options for "Unit test session" group
        if (statisticsType == RdDotCoverCoverageTreeStatisticsType.Session)
        {
          var task = unitTestsCoverageTreeConfigurator.SetUnitTestSessionTotalGroupAsActiveAsync(sessionViewModel.Session.Id);
          task.ContinueWith(t => myLogger.LogAggregatedException(t.Exception, false), TaskContinuationOptions.OnlyOnFaulted);
          return;
        }

        // Each non-null value is sent to the configurator and shown as an "Updating counters"
        // operation, which also feeds the busy flag above.
        var activeElementIds = new Property<UnitTestPersistentElementId[]>(activeSessionLifetime,
          "RiderSolutionCoverageBrowserPresenter.ActiveElementIds");
        activeElementIds.ForEachValue_NotNull(activeSessionLifetime, (valueLifetime, elementIds) =>
        {
          var elementsPromise = unitTestsCoverageTreeConfigurator.SetActiveElementsAsync(
            sessionViewModel.Session.Id, elementIds);
          myNotificationsSink.AddOperationNotification("Updating counters", elementsPromise);
        });

        // Each Sync ends the previous selection lifetime, which cancels a stale background
        // computation and its result continuation.
        var selectionLifetimes = new SequentialLifetimes(activeSessionLifetime);
        // Starts from the protocol's selected nodes if a value is set, otherwise null.
        var riderSelection = riderSessionViewModel.RdSession.TreeDescriptor.SelectedNodes.HasValue()
          ? riderSessionViewModel.RdSession.TreeDescriptor.SelectedNodes.Value
          : null;
        var selection = new Property<List<int>?>(activeSessionLifetime, "RiderSolutionCoverageBrowserPresenter.Selection", riderSelection);
        riderSessionViewModel.RdSession.TreeDescriptor.SelectedNodes.FlowInto(activeSessionLifetime, selection);

        // Seeded with the current selection, so the Sync at the end of this setup does not wait
        // for the grouping delay.
        var rarelyChangingSelection = new Property<List<int>?>(activeSessionLifetime, "RiderSolutionCoverageBrowserPresenter.RarelyChangingSelection", selection.Value);

        var selectionChangedGroupingEvent = myShellLocks.CreateGroupingEvent(
          activeSessionLifetime, "RiderSolutionCoverageBrowserPresenter.SelectionChanged",
          TimeSpan.FromMilliseconds(200), null);
        // Bursts of selection changes inside the 200 ms grouping window reach
        // rarelyChangingSelection as fewer updates, so quick clicking through nodes does not
        // trigger a background computation per click.
        selection.FlowIntoViaGroupingEvent(activeSessionLifetime, rarelyChangingSelection, selectionChangedGroupingEvent);

        void RarelyChangingSelectionDependency(Lifetime valueLifetime, List<int>? selection)
        {
          Sync(selection);
        }
        rarelyChangingSelection.ForEachValue(activeSessionLifetime, RarelyChangingSelectionDependency);

        var sessionElementsChangedGroupingEvent = myShellLocks.CreateGroupingEvent(
          activeSessionLifetime, "RiderSolutionCoverageBrowserPresenter.SessionElementsChanged",
          TimeSpan.FromMilliseconds(200), null);
        // A change in the session's elements can alter the resolved ids even when the selection is
        // unchanged, so it reruns Sync with the last debounced selection.
        sessionElementsChangedGroupingEvent.Outgoing.Advise(activeSessionLifetime,
          () => Sync(rarelyChangingSelection.Value));

        void SessionElementsChanged(object? sender, EventArgs _)
        {
          sessionElementsChangedGroupingEvent.FireIncoming();
        }

        void Sync(List<int>? selection)
        {
          // Sync touches selectionLifetimes and activeElementIds, so it must run on the main
          // thread.
          myShellLocks.Dispatcher.AssertAccess();

          selectionLifetimes.Next(selectionLifetime =>
          {
            if (selection == null)
            {
              // An empty array is not null, so the configurator still receives it and the active
              // element set is cleared.
              activeElementIds.Value = EmptyArray<UnitTestPersistentElementId>.Instance;
              return;
            }

            var task = myShellLocks.Tasks.StartNew(selectionLifetime, Scheduling.FreeThreaded, () =>
            {
              var riderUnitTestTreeHost = riderSessionViewModel.TreeHost;
              // Ids the tree host cannot resolve are dropped, and the selection order is kept.
              var orderedSelection = selection.SelectNotNull(id => riderUnitTestTreeHost.GetItemById<ITreeModelNode>(id));
              // Traverse visits each selected node and its descendants. Distinct drops elements
              // reached twice; for example, selecting a class together with one of its methods
              // yields that method once.
              var orderedAnalyzableElements =
                orderedSelection.Traverse(GetChildrenNodes).SelectNotNull(node => node.DataValue)
                  .OfType<IUnitTestElement>().Distinct().ToList();

              return myAnalyzableElementsProvider.GetAnalyzableElementIds(orderedAnalyzableElements).ToArray();
            });
            task.ContinueWith(t => myLogger.LogAggregatedException(t.Exception, false),
              TaskContinuationOptions.OnlyOnFaulted);
            // Assigned on the main thread only after successful completion and only while this
            // selection lifetime is alive, so a superseded computation cannot overwrite a newer
            // result.
            task.ContinueWith(t => activeElementIds.Value = t.Result, selectionLifetime.ToCancellationToken(),
              TaskContinuationOptions.OnlyOnRanToCompletion, myShellLocks.Tasks.UnguardedMainThreadScheduler);
          });
        }

        // Reads the children under the tree model's read lock and returns null for a disposed
        // node, which stops the traversal there.
        IBindableView<ITreeModelNode>? GetChildrenNodes(ITreeModelNode node)
        {
          using (SyncExtensions.Using(node.Model.Lock.ReadLock))
            return !node.IsDisposed ? node.Children : null;
        }

        // Subscribes now and unsubscribes when the session lifetime ends; the cast requires that
        // Elements implements INotifyCollectionChanged.
        activeSessionLifetime.Bracket(() => ((INotifyCollectionChanged)sessionViewModel.Session.Elements).CollectionChanged += SessionElementsChanged,
          () => ((INotifyCollectionChanged)sessionViewModel.Session.Elements).CollectionChanged -= SessionElementsChanged);

        // Runs a Sync with the current debounced selection once the element-change handler is
        // attached.
        Sync(rarelyChangingSelection.Value);
      });
    }
  }
}
