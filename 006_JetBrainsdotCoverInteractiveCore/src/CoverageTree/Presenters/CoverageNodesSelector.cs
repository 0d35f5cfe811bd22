using JetBrains.DataFlow;
using JetBrains.dotCover.Interactive.Core.CoverageTree.Presenters.Interface;
using JetBrains.dotCover.Interactive.Core.SnapshotCore.WorkspacePresentation;
using JetBrains.dotCover.Workspace.Contract.CoverageTree;
using JetBrains.Lifetimes;

namespace JetBrains.dotCover.Interactive.Core.CoverageTree.Presenters
{
  /// <summary>
  /// Passes a request to select a node on to the tree view of the snapshot's presentation.
  /// </summary>
  [SnapshotPresentationComponent]
  internal class CoverageNodesSelector : ICoverageNodesSelector
  {
    public CoverageNodesSelector(Lifetime lifetime)
    {
      SelectCoverageNodeRequested = new Signal<CoverageNodeId>(lifetime, "CoverageNodesSelector.SelectCoverageNodeRequested");
    }

    public void SelectCoverageNode(CoverageNodeId nodeId) => SelectCoverageNodeRequested.Fire(nodeId);

    public ISignal<CoverageNodeId> SelectCoverageNodeRequested { get; }
  }
}
