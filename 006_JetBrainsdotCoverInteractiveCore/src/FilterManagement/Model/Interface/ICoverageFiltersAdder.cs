/*
 * Declares a check whether exclude filters can be built from a set of coverage node ids, and the
 * adding itself, which reports success.
 */
using System.Collections.Generic;
using JetBrains.dotCover.Workspace.Contract.CoverageTree;

namespace JetBrains.dotCover.Interactive.Core.FilterManagement.Model.Interface
{
  public interface ICoverageFiltersAdder
  {
    bool CanAddFiltersByCoverageNodes(IEnumerable<CoverageNodeId> nodeIds);
    bool AddExcludeFiltersByCoverageNodes(IEnumerable<CoverageNodeId> nodeIds);
  }
}
