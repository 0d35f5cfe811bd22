/*
 * Declares quick search over the coverage tree: a filter string is prepared or re-run
 * asynchronously, each yielding a success flag, then each node id is tested for a direct match or
 * matching children, and ranges to highlight are taken from its visible text.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using JetBrains.Application.UI.Utils;
using JetBrains.dotCover.Workspace.Contract.CoverageTree;

namespace JetBrains.dotCover.Interactive.Core.CoverageTree.Presenters.Interface
{
  public interface ICoverageTreeQuickSearchPresenter
  {
    string QuickSearchFilter { get; }

    Task<bool> PrepareQuickSearch(string quickSearchFilter);

    Task<bool> RepeatQuickSearch();

    bool NodeMatchesQuickSearch(CoverageNodeId nodeId);

    bool NodeHasQuickSearchMatchingChildren(CoverageNodeId nodeId);

    IEnumerable<HighlightedRange> GetQuickSearchHighlightings(CoverageNodeId nodeId, string visibleText);
  }
}
