/*
 * Serves a coverage tree to the Rider frontend: it reads node structure and coverage details from
 * two providers on background threads, joins them into RdDotCoverCoverageNode objects on the main
 * thread, and filters children by the current quick search. A change to SearchQuery waits for a
 * delay scaled to the tree's size and then runs the presenter's search. A tree structure change
 * reruns the last search and is passed on as a signal. A counter of overlapping searches drives
 * SearchInProgress. A set of node ids shown because an ancestor matched is filled while children
 * are fetched and cleared after each completed search. Node selection requests become a list of
 * the node and its parents fired on Select.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.Annotations;
using JetBrains.Application.Threading;
using JetBrains.Application.Threading.Tasks;
using JetBrains.Application.UI.PopupLayout;
using JetBrains.Application.UI.Utils;
using JetBrains.Collections.Viewable;
using JetBrains.Common.Util.Tasks;
using JetBrains.DataFlow;
using JetBrains.dotCover.Interactive.Core.Application.Options.Presenters;
using JetBrains.dotCover.Interactive.Core.CoverageTree.Model.Interface;
using JetBrains.dotCover.Interactive.Core.CoverageTree.Presenters.Interface;
using JetBrains.dotCover.Interactive.Core.SnapshotCore.WorkspacePresentation;
using JetBrains.dotCover.RiderPlugin.Backend.Util;
using JetBrains.dotCover.Shared.CoverageTree;
using JetBrains.dotCover.Shared.Tasks;
using JetBrains.dotCover.Workspace.Contract.CoverageAnalysis;
using JetBrains.dotCover.Workspace.Contract.CoverageTree;
using JetBrains.Lifetimes;
using JetBrains.ReSharper.Host.Features.Services;
using JetBrains.ReSharper.Host.Platform.Icons;
using JetBrains.Rider.Model;
using JetBrains.UI.Icons;
using JetBrains.Util;
using JetBrains.Util.DataStructures;
using JetBrains.Util.Threading;

namespace JetBrains.dotCover.RiderPlugin.Backend.CoverageTree
{
    [SnapshotPresentationComponent]
    class CoverageTreeViewModel : ICoverageTreeViewModel, ICoverageTreeSearchViewModel
    {
        private readonly Lifetime myLifetime;
        [NotNull] private readonly ICoverageTreeStructureProvider myTreeStructureProvider;
        [NotNull] private readonly ICoverageDetailsProvider myCoverageDetailsProvider;
        [NotNull] private readonly ICoverageTreeQuickSearchPresenter myCoverageTreeQuickSearchPresenter;
        [NotNull] private readonly ICoverageTreeNavigationService myCoverageTreeNavigationService;
        [NotNull] private readonly ICoverageNodeIconProvider myCoverageNodeIconProvider;
        [NotNull] private readonly IconHost myIconHost;
        [NotNull] private readonly IShellLocks myShellLocks;
        /// <summary>
        /// Every provider read goes through this, so no read runs once the lifetime has terminated;
        /// callers treat the resulting null or unchanged default as cancelled or empty data.
        /// </summary>
        [NotNull] private readonly SynchronizedLifetime mySynchronizedLifetime;

        [NotNull] private readonly ISignal<List<CoverageNodeId>> mySelect;
        /// <summary>
        /// Ids of nodes shown because their parent matched the search or was itself in this set, so
        /// a match's whole subtree stays visible; only cleared when a search completes.
        /// </summary>
        [NotNull] private readonly ChunkHashSet<CoverageNodeId> myChildrenAcceptedByParentSet;
        /// <summary>
        /// Number of searches started but not yet finished; it is only changed in main-thread
        /// tasks, so overlapping searches keep SearchInProgress true until the last one ends.
        /// </summary>
        private int mySearchInProgressCounter;

        public CoverageTreeViewModel(Lifetime lifetime,
            [NotNull] ICoverageTreeStructureProvider treeStructureProvider,
            [NotNull] ICoverageDetailsProvider coverageDetailsProvider,
            [NotNull] ICoverageTreeQuickSearchPresenter coverageTreeQuickSearchPresenter,
            [NotNull] ICoverageTreeNavigationService coverageTreeNavigationService,
            [NotNull] ICoverageNodeIconProvider coverageNodeIconProvider,
            [NotNull] IconHost iconHost,
            [NotNull] IShellLocks shellLocks,
            [NotNull] ICoverageNodesSelector coverageNodesSelector)
        {
            myLifetime = lifetime;
            myTreeStructureProvider = treeStructureProvider;
            myCoverageDetailsProvider = coverageDetailsProvider;
            myCoverageTreeQuickSearchPresenter = coverageTreeQuickSearchPresenter;
            myCoverageTreeNavigationService = coverageTreeNavigationService;
            myCoverageNodeIconProvider = coverageNodeIconProvider;
            myIconHost = iconHost;
            myShellLocks = shellLocks;
            mySynchronizedLifetime = new SynchronizedLifetime(lifetime);
            mySelect = new Signal<List<CoverageNodeId>>(lifetime, "CoverageTreeViewModel.Select");
            myChildrenAcceptedByParentSet = new ChunkHashSet<CoverageNodeId>();

            CoverageTreeStructureChanged = new SimpleSignal(lifetime, "CoverageTreeViewModel.CoverageTreeStructureChanged");
            CoverageDetailsChanged = new SimpleSignal(lifetime, "CoverageTreeViewModel.CoverageDetailsChanged");
            SearchQuery = new Property<string>(lifetime, "CoverageTreeViewModel.SearchQuery", string.Empty);
            SearchInProgress = new Property<bool>(lifetime, "CoverageTreeViewModel.SearchInProgress", false);
            SearchIsFinished = new Signal<bool>(lifetime, "CoverageTreeViewModel.SearchIsFinished");

            // A structure change must rerun the current search, because the set of matching nodes
            // depends on the tree.
            treeStructureProvider.StructureChanged.Advise(lifetime, OnCoverageTreeStructureChanged);
            coverageDetailsProvider.DetailsChanged.Advise(lifetime, CoverageDetailsChanged.Fire);
            coverageNodesSelector.SelectCoverageNodeRequested.Advise(lifetime, SelectNode);

            // Each new query waits for the tree's search delay and is dropped when a newer one comes first.
            var searchLifetimes = new SequentialLifetimes(lifetime);
            // Next terminates the previous search lifetime, which cancels its pending size lookup
            // or delay; each continuation runs only on RanToCompletion, so a cancelled wait never
            // reaches OnSearchQueryUpdated, which is started under the main guard.
            SearchQuery.Change.Advise_NoAcknowledgement(lifetime, () => searchLifetimes.Next(searchLifetime =>
                GetSearchWaitTime(searchLifetime).ContinueWith(t => Task.Delay(t.Result, searchLifetime.ToCancellationToken())
                        .ContinueWith(_ => myShellLocks.Tasks.StartNew(searchLifetime, Scheduling.MainGuard, OnSearchQueryUpdated), TaskContinuationOptions.OnlyOnRanToCompletion),
                    searchLifetime, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default)));
        }

        [ItemNotNull]
        public Task<RdDotCoverCoverageNode> GetRoot(Lifetime lifetime)
        {
            // Structure and details are read in one guarded call, so both come from the same
            // moment; if the lifetime has ended, the pair is not produced.
            var task = myShellLocks.Tasks.StartNew(lifetime, Scheduling.FreeThreaded, () =>
                mySynchronizedLifetime.ExecuteIfNotTerminated(() =>
                {
                    var nodeInfo = myTreeStructureProvider.GetRootNodeInfo();
                    var details = myCoverageDetailsProvider.GetRootDetails();
                    return Pair.Of(nodeInfo, details);
                }));
            return task.ContinueWithExceptionPropagation(info =>
            {
                // Missing info or details make the returned task fail with
                // OperationCanceledException instead of building a node from absent data.
                if (info.First == null || info.Second == null)
                    throw new OperationCanceledException();
                return CreateRiderCoverageNode(info.First, info.Second);
            }, lifetime, myShellLocks.Tasks.GuardedMainThreadScheduler);
        }

        [NotNull]
        [ItemNotNull]
        public Task<bool> HasChildren(Lifetime lifetime, [NotNull] CoverageNodeId nodeId)
        {
            // A node with matching descendants has children without reading the tree; any other
            // node is asked of the tree.
            if (myCoverageTreeQuickSearchPresenter.NodeHasQuickSearchMatchingChildren(nodeId))
                return Task.FromResult(true);

            // Null node info, from a terminated lifetime or a node the provider does not return,
            // answers false.
            return myShellLocks.Tasks.StartNew(lifetime, Scheduling.FreeThreaded, () =>
                mySynchronizedLifetime.ExecuteIfNotTerminated(() => myTreeStructureProvider.GetNodeInfo(nodeId))?.HasChildren ?? false);
        }

        [NotNull]
        [ItemNotNull]
        public Task<List<RdDotCoverCoverageNode>> GetChildren(Lifetime lifetime, [NotNull] CoverageNodeId nodeId)
        {
            var task = myShellLocks.Tasks.StartNew(lifetime, Scheduling.FreeThreaded, () =>
                mySynchronizedLifetime.ExecuteIfNotTerminated(() =>
                {
                    var childInfos = myTreeStructureProvider.GetChildInfos(nodeId).ToList();
                    var childCoverageDetails = myCoverageDetailsProvider.GetChildDetails(nodeId).ToList();
                    // Infos and details are paired by index, so their counts must agree; for
                    // example 3 infos and 2 details give an empty list instead of mismatched
                    // pairs.
                    return childInfos.Count != childCoverageDetails.Count
                        ? new List<Pair<NodeInfo, CoverageDetails>>() // data may be clearing
                        : childInfos.Select((info, i) => Pair.Of(info, childCoverageDetails[i])).ToList();
                }));

            return task.ContinueWithExceptionPropagation(childInfos =>
            {
                if (childInfos.IsNullOrEmpty())
                    return new List<RdDotCoverCoverageNode>(); // data may be clearing

                // Once a node matches, or was accepted through its parent, all its children are
                // accepted too; for example, if namespace N matches, expanding N accepts its
                // classes, and expanding one of those classes accepts its methods, though none
                // match themselves.
                if (myChildrenAcceptedByParentSet.Contains(nodeId) || myCoverageTreeQuickSearchPresenter.NodeMatchesQuickSearch(nodeId))
                    myChildrenAcceptedByParentSet.AddRange(childInfos.Select(p => p.First.Id));
                // Children that are neither accepted through a parent, nor match, nor have
                // matching descendants are left out of the result.
                return childInfos.Where(c => NodeIsAcceptedBySearchRequest(c.First)).Select(c => CreateRiderCoverageNode(c.First, c.Second)).ToList();
            }, lifetime, myShellLocks.Tasks.GuardedMainThreadScheduler);
        }

        public ISimpleSignal CoverageTreeStructureChanged { get; }
        public ISimpleSignal CoverageDetailsChanged { get; }
        public IProperty<string> SearchQuery { get; }
        public IProperty<bool> SearchInProgress { get; }
        public ISignal<bool> SearchIsFinished { get; }
        public void Navigate(CoverageNodeId nodeId)
        {
            myCoverageTreeNavigationService.TryLocateCoverageNodeInCodeAsync(nodeId, new PopupWindowContextSource(lt =>
                RiderMainWindowCenteredPopupWindowContextStub.Instance));
        }

        public ISource<IEnumerable<CoverageNodeId>> Select => mySelect;

        public Task WaitForAsyncUpdateFinished(Lifetime lifetime)
        {
            return myTreeStructureProvider.WhenCurrentModificationFinished();
        }

        private RdDotCoverCoverageNode CreateRiderCoverageNode(NodeInfo coverageNodeInfo, CoverageDetails coverageDetails)
        {
            // A node without a name or kind gets an empty name and, from the next line, no icon.
            var name = coverageNodeInfo.FullPresentableName == null || coverageNodeInfo.Kind == null
                    ? string.Empty
                    : coverageNodeInfo.FullPresentableName;

            var iconId = name.IsNullOrEmpty() ? null : myCoverageNodeIconProvider.GetIcon(coverageNodeInfo.Kind, coverageNodeInfo.Modifier);
            var riderIcon = myIconHost.Transform(iconId);

            var highlighted = myCoverageTreeQuickSearchPresenter
                .GetQuickSearchHighlightings(coverageNodeInfo.Id, name)
                .Select(c => new RdDotCoverCoverageNodeHighlightingRange(c.Start, c.Start + c.Count)).ToList();

            // Uncovered statements are total minus covered, for example 40 total and 30 covered
            // give 10; priority falls back to 0 without a kind, and an empty highlight list is
            // sent as null.
            return new RdDotCoverCoverageNode(coverageNodeInfo.Id.Value,
                name, 
                riderIcon,
                coverageDetails.CoveragePercent,
                coverageDetails.TotalStatements,
                coverageDetails.TotalStatements - coverageDetails.CoveredStatements, 
                coverageNodeInfo.Kind?.Priority ?? 0,
                highlighted.IsNullOrEmpty() ? null : highlighted);
        }

        /// <summary>
        /// Computes the debounce delay from the estimated node count: small trees search at once,
        /// and larger ones wait up to a cap of 500 ms.
        /// </summary>
        private Task<TimeSpan> GetSearchWaitTime(Lifetime lifetime)
        {
            const int SmallTreeNodesCount = 1000;
            const int LargeTreeNodesCount = 50000;
            const double MsForLargeTree = 500.0;

            var task = myShellLocks.Tasks.StartNew(lifetime, Scheduling.FreeThreaded, () =>
            {
                // Stays -1 when the lifetime has ended before the count is read, which the
                // continuation turns into cancellation.
                var nodesCount = -1;
                mySynchronizedLifetime.ExecuteIfNotTerminated(() => { nodesCount = myTreeStructureProvider.GetEstimatedNodesCount(); });
                return nodesCount;                
            });

            return task.ContinueWithExceptionPropagation(nodesCount =>
            {
                if (nodesCount < 0)
                    throw new OperationCanceledException();

                // Trees under 1000 nodes wait no time at all.
                if (nodesCount < SmallTreeNodesCount)
                    return TimeSpan.Zero;

                if (nodesCount > LargeTreeNodesCount)
                    return TimeSpan.FromMilliseconds(MsForLargeTree);

                // Integer division gives whole milliseconds: 20000 nodes wait 200 ms and 1000
                // nodes wait 10 ms; 50000 gives 500 ms, meeting the cap used above it.
                return TimeSpan.FromMilliseconds(nodesCount / 100);
            }, lifetime, myShellLocks.Tasks.Scheduler);
        }

        private void OnSearchQueryUpdated()
        {
            // Reads SearchQuery when the search actually runs, so it uses the newest query even if
            // the value changed during the delay.
            InternalQuickSearch(() => myCoverageTreeQuickSearchPresenter.PrepareQuickSearch(SearchQuery.Value));
        }

        private void OnCoverageTreeStructureChanged()
        {
            // The rerun is only scheduled here, so listeners of the next signal may hear of the
            // change before the search starts.
            InternalQuickSearch(() => myCoverageTreeQuickSearchPresenter.RepeatQuickSearch());
            CoverageTreeStructureChanged.Fire();
        }

        private void InternalQuickSearch([NotNull] Func<Task<bool>> getSearchTask)
        {
            // Runs under the main guard, so the counter and SearchInProgress are only touched on
            // the main thread.
            myShellLocks.Tasks.StartNew(myLifetime, Scheduling.MainGuard, () =>
            {
                // The counter is at least 1 after the increment, so this always sets
                // SearchInProgress to true.
                SearchInProgress.Value = ++mySearchInProgressCounter > 0;
                getSearchTask().ContinueWith(t =>
                {
                    // Decrements on every outcome, including a faulted or cancelled search, so the
                    // in-progress flag cannot stay stuck.
                    SearchInProgress.Value = --mySearchInProgressCounter > 0;
                    // Only a completed search clears the set and reports, so a cancelled or failed
                    // one leaves the previous state in place.
                    if (t.Status != TaskStatus.RanToCompletion)
                        return;

                    // Acceptance through a parent belongs to the previous result and must be
                    // rebuilt as nodes are expanded again.
                    myChildrenAcceptedByParentSet.Clear();
                    SearchIsFinished.Fire(t.Result);
                }, myLifetime, TaskContinuationOptions.None, myShellLocks.Tasks.UnguardedMainThreadScheduler);
            });
        }
        
        private bool NodeIsAcceptedBySearchRequest([NotNull] NodeInfo nodeInfo)
        {
            // A node is shown if an ancestor accepted it, if it has matching descendants, or if it
            // matches itself.
            return myChildrenAcceptedByParentSet.Contains(nodeInfo.Id) || myCoverageTreeQuickSearchPresenter.NodeHasQuickSearchMatchingChildren(nodeInfo.Id) || myCoverageTreeQuickSearchPresenter.NodeMatchesQuickSearch(nodeInfo.Id);
        }

        private void SelectNode([NotNull] CoverageNodeId nodeId)
        {
            // The node comes first in the fired list, followed by its parents in the order
            // GetParentIds returns them.
            var parentIds = myTreeStructureProvider.GetParentIds(nodeId);
            var nodeIds = new List<CoverageNodeId>(parentIds.Length + 1) {nodeId};
            nodeIds.AddRange(parentIds);
            mySelect.Fire(nodeIds);
        }
    }
}
