/*
 * Checks the coverage tree view model that a workspace presentation exposes: root and child nodes
 * with their coverage figures, selection of a node with its ancestors, and a quick search that
 * prunes the tree. Each test creates a PluginShell, a workspace and a presentation, then reads the
 * tree asynchronously under the shell lifetime. Search results arrive through SearchIsFinished,
 * which the tests turn into a TaskCompletionSource awaited with a ten second limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.dotCover.Interactive.Core.CoverageTree.Presenters.Interface;
using JetBrains.dotCover.Interactive.Core.SnapshotCore.WorkspacePresentation.Interface;
using JetBrains.dotCover.RiderPlugin.Backend.CoverageTree;
using JetBrains.dotCover.Workspace.Contract.CoverageTree;
using Xunit;

namespace Tests.CoverageIdePlugin
{
  public class CoverageTreeTests
  {
    /// <summary>
    /// Reads the root, the children of node 4 and HasChildren for nodes 4 and 5 from the workspace
    /// PluginShell opens, then selects node 5.
    /// </summary>
    [Fact]
    public async Task TheTreeIsServedNodeByNodeWithItsCoverage()
    {
      using var shell = PluginShell.Create();
      var workspace = shell.OpenWorkspace();
      var presentation = shell.Get<IWorkspacePresentationFactory>().CreatePresentation(shell.Lifetime, workspace, new object[0]);
      var tree = presentation.GetComponent<ICoverageTreeViewModel>();

      var root = await tree.GetRoot(shell.Lifetime);
      // 41 percent follows from 5 of 12 statements covered, 41.7 percent, with the fraction
      // dropped rather than rounded up.
      Assert.Equal((1, "All", 41, 12, 7), (root.Id, root.Name, root.CoveragePercent, root.TotalStatements, root.UncoveredStatements));
      var members = await tree.GetChildren(shell.Lifetime, new CoverageNodeId(4));
      Assert.Equal(new[] {("Run", 75, 1), ("Stop", 0, 2), ("Name", 50, 1)}, members.Select(n => (n.Name, n.CoveragePercent, n.UncoveredStatements)));
      // With no search running, no highlighted ranges are attached.
      Assert.Null(members[0].HighlightedRanges);
      Assert.True(await tree.HasChildren(shell.Lifetime, new CoverageNodeId(4)));
      Assert.False(await tree.HasChildren(shell.Lifetime, new CoverageNodeId(5)));

      var selected = new List<IEnumerable<CoverageNodeId>>();
      // Selecting node 5 must publish one selection holding the node and each ancestor up to the
      // root, deepest first: 5, 4, 3, 2, 1.
      tree.Select.Advise(shell.Lifetime, selected.Add);
      presentation.GetComponent<ICoverageNodesSelector>().SelectCoverageNode(new CoverageNodeId(5));
      Assert.Equal(new[] {5, 4, 3, 2, 1}, selected.Single().Select(id => id.Value));
    }

    /// <summary>
    /// Searching for "helper" must keep the matching nodes, the path from the root down to them and
    /// the nodes beneath them, and drop the rest.
    /// </summary>
    [Fact]
    public async Task TheQuickSearchKeepsTheMatchesTheirParentsAndWhatIsUnderThem()
    {
      using var shell = PluginShell.Create();
      var presentation = shell.Get<IWorkspacePresentationFactory>().CreatePresentation(shell.Lifetime, shell.OpenWorkspace(), new object[0]);
      var tree = presentation.GetComponent<ICoverageTreeViewModel>();
      var search = (ICoverageTreeSearchViewModel) tree;
      // TrySetResult keeps only the first SearchIsFinished value, so a later event cannot throw.
      var finished = new TaskCompletionSource<bool>();
      search.SearchIsFinished.Advise(shell.Lifetime, found => finished.TrySetResult(found));
      async Task<string[]> Children(int id) => (await tree.GetChildren(shell.Lifetime, new CoverageNodeId(id))).Select(n => n.Name).ToArray();

      search.SearchQuery.Value = "helper";
      // The search must report a match, and SearchInProgress must be false once it has finished.
      Assert.True(await finished.Task.WaitAsync(TimeSpan.FromSeconds(10)));
      Assert.False(search.SearchInProgress.Value);

      Assert.Equal(new[] {"App.dll"}, await Children(1));
      var types = await tree.GetChildren(shell.Lifetime, new CoverageNodeId(3));
      Assert.Equal(new[] {"Helper"}, types.Select(n => n.Name));
      // The highlight spans characters 0 to 6 of "Helper", so the lower-case query matches
      // regardless of case.
      Assert.Equal((0, 6), (types[0].HighlightedRanges.Single().Start, types[0].HighlightedRanges.Single().End));
      // "Help" does not contain the query, so it is kept only as something under a match.
      Assert.Equal(new[] {"Help"}, await Children(8));
      Assert.True(await tree.HasChildren(shell.Lifetime, new CoverageNodeId(3)));
      // Node 9 shows no children while the search result applies.
      Assert.False(await tree.HasChildren(shell.Lifetime, new CoverageNodeId(9)));
    }

    /// <summary>
    /// A root with 60000 module children must not finish its search until at least 500 ms after the
    /// query is set.
    /// </summary>
    [Fact]
    public async Task ALargeTreeWaitsLongerBeforeItIsSearched()
    {
      using var shell = PluginShell.Create();
      var workspace = shell.Get<JetBrains.dotCover.ClientCore.Workspaces.Model.Interface.WorkspacesRegistry>().CreateWorkspace(shell.Lifetime, "Large");
      var presentation = shell.Get<IWorkspacePresentationFactory>().CreatePresentation(shell.Lifetime, workspace, new object[0]);
      // Range(2, 60000) gives ids 2 to 60001 named M2 to M60001, and the query matches only the
      // last one.
      workspace.LoadSnapshot(new CoverageNode(1, CoverageNodeKind.Root, "All", 0, 60000,
        Enumerable.Range(2, 60000).Select(id => new CoverageNode(id, CoverageNodeKind.Module, "M" + id, 0, 1)).ToArray()));
      var search = (ICoverageTreeSearchViewModel) presentation.GetComponent<ICoverageTreeViewModel>();
      var finished = new TaskCompletionSource<bool>();
      search.SearchIsFinished.Advise(shell.Lifetime, found => finished.TrySetResult(found));

      var watch = System.Diagnostics.Stopwatch.StartNew();
      search.SearchQuery.Value = "M60001";
      Assert.True(await finished.Task.WaitAsync(TimeSpan.FromSeconds(10)));
      // A lower bound only, timed from setting the query; the message reports the measured time.
      Assert.True(watch.ElapsedMilliseconds >= 500, watch.ElapsedMilliseconds + " ms");
    }
  }
}
