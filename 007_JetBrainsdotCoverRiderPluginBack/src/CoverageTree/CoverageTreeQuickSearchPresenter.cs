/*
 * Keeps the result of the last quick search over the coverage tree as two id sets, which the tree
 * view then queries node by node. PrepareQuickSearch stores the filter and starts
 * RepeatQuickSearch. That method walks the whole tree on a worker thread and swaps in fresh sets
 * under a lock on this object. The per-node queries read those sets under the same lock, so they
 * see either the old result or the new one as a whole. Highlight ranges come from the current
 * filter and the node's visible text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.Application.UI.Utils;
using JetBrains.dotCover.Interactive.Core.CoverageTree.Presenters.Interface;
using JetBrains.dotCover.Interactive.Core.SnapshotCore.WorkspacePresentation;
using JetBrains.dotCover.Shared.CoverageTree;
using JetBrains.dotCover.Workspace.Contract.CoverageTree;

namespace JetBrains.dotCover.RiderPlugin.Backend.CoverageTree
{
  /// <summary>
  /// The quick search of the coverage tree: the nodes whose names hold the text, ignoring case, and the nodes above them.
  /// Without a text every node matches and none is searched for.
  /// </summary>
  [SnapshotPresentationComponent]
  internal class CoverageTreeQuickSearchPresenter : ICoverageTreeQuickSearchPresenter
  {
    private readonly ICoverageTreeStructureProvider myTreeStructureProvider;
    /// <summary>
    /// Ids of nodes whose own name holds the filter.
    /// </summary>
    private HashSet<CoverageNodeId> myMatches = new HashSet<CoverageNodeId>();
    /// <summary>
    /// Ids of nodes with at least one matching descendant; a node that matches only by its own name
    /// is not here.
    /// </summary>
    private HashSet<CoverageNodeId> myNodesWithMatchingChildren = new HashSet<CoverageNodeId>();

    public CoverageTreeQuickSearchPresenter(ICoverageTreeStructureProvider treeStructureProvider)
    {
      myTreeStructureProvider = treeStructureProvider;
    }

    public string QuickSearchFilter { get; private set; } = string.Empty;

    public Task<bool> PrepareQuickSearch(string quickSearchFilter)
    {
      // A null filter becomes empty, which turns the search off.
      QuickSearchFilter = quickSearchFilter ?? string.Empty;
      return RepeatQuickSearch();
    }

    /// <summary>
    /// Tells whether anything matches.
    /// </summary>
    public Task<bool> RepeatQuickSearch()
    {
      // Read once, so the whole run uses one filter even if PrepareQuickSearch changes it in the
      // meantime.
      var filter = QuickSearchFilter;
      return Task.Run(() =>
      {
        var matches = new HashSet<CoverageNodeId>();
        var withMatchingChildren = new HashSet<CoverageNodeId>();
        // With an empty filter the tree is not walked, and both sets are replaced with empty ones.
        if (filter.Length > 0)
          Search(myTreeStructureProvider.GetRootNodeInfo(), filter, matches, withMatchingChildren);
        lock (this)
        {
          myMatches = matches;
          myNodesWithMatchingChildren = withMatchingChildren;
        }
        return filter.Length == 0 || matches.Count > 0;
      });
    }

    /// <summary>
    /// Post-order walk: children are searched before the node, so the node learns whether any
    /// descendant matched. It returns true when the node or anything below it matches. For root
    /// &gt; A &gt; B with only B matching, B goes into matches, and both A and root go into
    /// withMatchingChildren.
    /// </summary>
    private bool Search(NodeInfo node, string filter, ISet<CoverageNodeId> matches, ISet<CoverageNodeId> withMatchingChildren)
    {
      var childrenMatch = false;
      foreach (var child in myTreeStructureProvider.GetChildInfos(node.Id).ToList())
        childrenMatch |= Search(child, filter, matches, withMatchingChildren);
      if (childrenMatch)
        withMatchingChildren.Add(node.Id);
      // A null name gives a null index, and null >= 0 is false, so such a node never matches.
      if (node.FullPresentableName?.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
        matches.Add(node.Id);
      return childrenMatch || matches.Contains(node.Id);
    }

    public bool NodeMatchesQuickSearch(CoverageNodeId nodeId)
    {
      // An empty filter makes every node match.
      lock (this)
        return QuickSearchFilter.Length == 0 || myMatches.Contains(nodeId);
    }

    public bool NodeHasQuickSearchMatchingChildren(CoverageNodeId nodeId)
    {
      lock (this)
        return myNodesWithMatchingChildren.Contains(nodeId);
    }

    public IEnumerable<HighlightedRange> GetQuickSearchHighlightings(CoverageNodeId nodeId, string visibleText)
    {
      var filter = QuickSearchFilter;
      if (filter.Length == 0 || visibleText == null)
        yield break;
      // Each search resumes after the previous hit, so hits never overlap: filter "aa" in "aaaa"
      // gives ranges (0,2) and (2,2).
      for (var start = visibleText.IndexOf(filter, StringComparison.OrdinalIgnoreCase); start >= 0;
           start = visibleText.IndexOf(filter, start + filter.Length, StringComparison.OrdinalIgnoreCase))
        yield return new HighlightedRange(start, filter.Length);
    }
  }
}
