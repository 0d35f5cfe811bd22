using System.Collections.Generic;
using JetBrains.Application.DataContext;
using JetBrains.dotCover.Workspace.Contract.CoverageTree;

namespace JetBrains.dotCover.Interactive.Core.CoverageTree
{
  public static class CoverageTreeDataConstant
  {
    /// <summary>
    /// The coverage tree nodes selected where an action is invoked.
    /// </summary>
    public static readonly DataConstant<IEnumerable<CoverageNodeId>> SELECTED_NODES = new DataConstant<IEnumerable<CoverageNodeId>>("CoverageTree.SelectedNodes");
  }
}
