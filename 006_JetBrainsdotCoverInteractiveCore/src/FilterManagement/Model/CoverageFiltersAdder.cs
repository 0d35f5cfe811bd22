/*
 * Turns selected coverage tree nodes into exclude coverage filters and stores them through the
 * filter settings. Adding first checks that every id resolves to a node that is not the root, and
 * adds nothing at all if any id fails. Otherwise each node becomes one filter chosen by its kind.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.dotCover.ClientCore.Workspaces.Model.Interface;
using JetBrains.dotCover.Interactive.Core.FilterManagement.Model.Interface;
using JetBrains.dotCover.Workspace;
using JetBrains.dotCover.Workspace.Contract.CoverageTree;
using JetBrains.dotCover.Workspace.Contract.Filtering;

namespace JetBrains.dotCover.Interactive.Core.FilterManagement.Model
{
  /// <summary>
  /// Adds exclude filters for coverage tree nodes of the snapshot: a module, the types of a
  /// namespace, a type or a member.
  /// </summary>
  [SnapshotClientModelComponent]
  internal class CoverageFiltersAdder : ICoverageFiltersAdder
  {
    private readonly ICoverageTreeStructureProvider myCoverageTree;
    private readonly IFilterSettingsAccessor myFilterSettingsAccessor;

    public CoverageFiltersAdder(ICoverageTreeStructureProvider coverageTree, IFilterSettingsAccessor filterSettingsAccessor)
    {
      myCoverageTree = coverageTree;
      myFilterSettingsAccessor = filterSettingsAccessor;
    }

    public bool CanAddFiltersByCoverageNodes(IEnumerable<CoverageNodeId> nodeIds)
    {
      // A null node fails the property pattern, so an unknown id blocks adding; an empty selection
      // passes.
      return nodeIds.All(id => myCoverageTree.GetNode(id) is { Kind: not CoverageNodeKind.Root });
    }

    public bool AddExcludeFiltersByCoverageNodes(IEnumerable<CoverageNodeId> nodeIds)
    {
      if (!CanAddFiltersByCoverageNodes(nodeIds))
        return false;
      myFilterSettingsAccessor.AddExcludeCoverageFilters(nodeIds.Select(id => CreateFilter(myCoverageTree.GetNode(id))).ToArray());
      return true;
    }

    private static CoverageFilter CreateFilter(CoverageNode node)
    {
      switch (node.Kind)
      {
        case CoverageNodeKind.Module:
          return new CoverageFilter(node.ModuleName);
        case CoverageNodeKind.Namespace:
          // The namespace node's TypeName gets ".*" appended, so "A.B" becomes the mask "A.B.*".
          return new CoverageFilter(node.ModuleName, "*", node.TypeName + ".*");
        case CoverageNodeKind.Type:
          return new CoverageFilter(node.ModuleName, "*", node.TypeName);
        // Any other non-root kind also passes the node's Name along with its type name.
        default:
          return new CoverageFilter(node.ModuleName, "*", node.TypeName, node.Name);
      }
    }
  }
}
