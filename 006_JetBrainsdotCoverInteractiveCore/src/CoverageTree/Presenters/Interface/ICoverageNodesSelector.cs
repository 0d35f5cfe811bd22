/*
 * Pairs a method that selects a coverage node by id with a signal that carries the node ids being
 * requested.
 */
using JetBrains.DataFlow;
using JetBrains.dotCover.Workspace.Contract.CoverageTree;

namespace JetBrains.dotCover.Interactive.Core.CoverageTree.Presenters.Interface
{
  public interface ICoverageNodesSelector
  {
    void SelectCoverageNode(CoverageNodeId nodeId);
    ISignal<CoverageNodeId> SelectCoverageNodeRequested { get; }
  }
}
