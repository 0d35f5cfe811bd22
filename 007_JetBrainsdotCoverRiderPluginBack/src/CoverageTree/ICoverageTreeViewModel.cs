using System.Collections.Generic;
using System.Threading.Tasks;
using JetBrains.Collections.Viewable;
using JetBrains.DataFlow;
using JetBrains.dotCover.Workspace.Contract.CoverageTree;
using JetBrains.Lifetimes;
using JetBrains.Rider.Model;

namespace JetBrains.dotCover.RiderPlugin.Backend.CoverageTree
{
  /// <summary>
  /// The coverage tree as the front end asks for it, node by node.
  /// </summary>
  public interface ICoverageTreeViewModel
  {
    Task<RdDotCoverCoverageNode> GetRoot(Lifetime lifetime);
    Task<bool> HasChildren(Lifetime lifetime, CoverageNodeId nodeId);
    Task<List<RdDotCoverCoverageNode>> GetChildren(Lifetime lifetime, CoverageNodeId nodeId);
    ISimpleSignal CoverageTreeStructureChanged { get; }
    ISimpleSignal CoverageDetailsChanged { get; }
    void Navigate(CoverageNodeId nodeId);
    ISource<IEnumerable<CoverageNodeId>> Select { get; }
  }

  /// <summary>
  /// The quick search of the coverage tree.
  /// </summary>
  public interface ICoverageTreeSearchViewModel
  {
    IProperty<string> SearchQuery { get; }
    IProperty<bool> SearchInProgress { get; }
    ISignal<bool> SearchIsFinished { get; }
  }
}
