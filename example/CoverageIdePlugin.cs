/*
 * Two entry points each build a component container bound to a new lifetime, ask it for the
 * coverage or settings components they need, print what those components produce and return 0.
 * Tree creates a workspace and loads a hand-built snapshot of eight nodes into it. It can run a
 * search through the tree view model and wait for it to end, then walks the tree depth first from
 * its root. FilterTexts writes each filter into the settings store as an include entry, builds the
 * filtering options page over that store and prints each include entry with the text the page
 * shows for it. Both end their lifetime through the shell dispatcher in a finally block, so the
 * components are torn down even when a step throws.
 */
using System;
using System.Linq;
using JetBrains.Application.Components;
using JetBrains.Application.Settings;
using JetBrains.Application.Threading;
using JetBrains.Application.UI.Help;
using JetBrains.Application.UI.Options;
using JetBrains.Application.UI.Options.OptionsDialog;
using JetBrains.dotCover.ClientCore.Workspaces.Model.Interface;
using JetBrains.dotCover.Interactive.Core.FilterManagement.Model.Interface;
using JetBrains.dotCover.Interactive.Core.SnapshotCore.WorkspacePresentation.Interface;
using JetBrains.dotCover.RiderPlugin.Backend.CoverageTree;
using JetBrains.dotCover.RiderPlugin.Backend.FilterManagement.Options;
using JetBrains.dotCover.Workspace.Contract.CoverageTree;
using JetBrains.IDE.UI;
using JetBrains.IDE.UI.Extensions;
using JetBrains.Lifetimes;

namespace Example
{
  /// <summary>
  /// The front end's requests to the coverage plugin: the coverage tree of a small snapshot, and the filters as the options page shows them.
  /// </summary>
  public static class CoverageIdePlugin
  {
    public static int Tree(string search)
    {
      // The definition owns the workspace, the presentation, the search subscription and the
      // container created below; ending it in the finally block releases them all.
      var lifetime = new LifetimeDefinition();
      var shell = Start(lifetime.Lifetime);
      try
      {
        var workspace = shell.GetComponent<WorkspacesRegistry>().CreateWorkspace(lifetime.Lifetime, "Sample");
        var presentation = shell.GetComponent<IWorkspacePresentationFactory>().CreatePresentation(lifetime.Lifetime, workspace, new object[0]);
        // The last two numbers of each parent are the sums of its children's. Worker's 4 and 6 are
        // Run's 4 and 5 plus Stop's 0 and 1, and App's 5 and 10 add Helper's 1 and 4 to Worker's.
        workspace.LoadSnapshot(new CoverageNode(1, CoverageNodeKind.Root, "All", 5, 10,
          new CoverageNode(2, CoverageNodeKind.Module, "App.dll", 5, 10,
            new CoverageNode(3, CoverageNodeKind.Namespace, "App", 5, 10,
              new CoverageNode(4, CoverageNodeKind.Type, "Worker", 4, 6, new CoverageNode(5, CoverageNodeKind.Member, "Run", 4, 5), new CoverageNode(6, CoverageNodeKind.Member, "Stop", 0, 1)),
              new CoverageNode(7, CoverageNodeKind.Type, "Helper", 1, 4, new CoverageNode(8, CoverageNodeKind.Member, "Help", 1, 4))))));
        var tree = presentation.GetComponent<ICoverageTreeViewModel>();
        if (!string.IsNullOrEmpty(search))
        {
          // The search reports its end only through the SearchIsFinished event, and the completion
          // source turns that event into a task to wait on. TrySetResult ignores any firing after
          // the first.
          var finished = new System.Threading.Tasks.TaskCompletionSource<bool>();
          ((ICoverageTreeSearchViewModel) tree).SearchIsFinished.Advise(lifetime.Lifetime, found => finished.TrySetResult(found));
          ((ICoverageTreeSearchViewModel) tree).SearchQuery.Value = search;
          // Blocks until the search has finished, so the nodes below are read after it. With a
          // null or empty search the tree is read as loaded.
          finished.Task.Wait();
        }
        void Print(JetBrains.Rider.Model.RdDotCoverCoverageNode node, int depth)
        {
          // A node whose highlighted ranges are null gets no bracket suffix. Otherwise each range
          // prints as start-end, for example [0-3, 7-9].
          Console.WriteLine($"{new string(' ', depth * 2)}{node.Name}: {node.CoveragePercent}% of {node.TotalStatements}, {node.UncoveredStatements} uncovered" +
                            (node.HighlightedRanges == null ? "" : " [" + string.Join(", ", node.HighlightedRanges.Select(r => r.Start + "-" + r.End)) + "]"));
          // Children are fetched per node id through the view model and awaited with .Result, so
          // the walk is synchronous and indents two spaces per level.
          foreach (var child in tree.GetChildren(lifetime.Lifetime, new CoverageNodeId(node.Id)).Result)
            Print(child, depth + 1);
        }
        Print(tree.GetRoot(lifetime.Lifetime).Result, 0);
        return 0;
      }
      finally
      {
        // Sent through the shell dispatcher, the termination runs whether the steps above returned
        // or threw.
        shell.GetComponent<ShellThreading>().Dispatcher.Invoke("close", lifetime.Terminate);
      }
    }

    /// <summary>
    /// Each filter as the filtering options page shows it.
    /// </summary>
    public static int FilterTexts(string[] filters)
    {
      var lifetime = new LifetimeDefinition();
      var shell = Start(lifetime.Lifetime);
      try
      {
        var settings = shell.GetComponent<SettingsStore>();
        // Each filter text is used as the index of a settings entry whose value is true.
        foreach (var filter in filters)
          settings.SetIndexedValue(FilteringSettings.IncludeCoverageFiltersExpression, filter, true);
        // The page reads the application-wide context over the same store, so it sees the filters
        // written just above.
        var page = new RiderDotCoverFilteringOptionsPage(lifetime.Lifetime, new OptionsPageContext(), new OptionsSettingsSmartContext(settings, ContextRange.ApplicationWide),
          shell.GetComponent<IDialogHost>(), shell.GetComponent<IIconHost>(), shell.GetComponent<HelpSystem>());
        // Picks the first string list with check boxes among the children of any grid on the page.
        // First throws when the page has none.
        var includes = page.Controls.OfType<BeGrid>().SelectMany(grid => grid.Children).OfType<BeStringListWithCheckBoxes>().First();
        foreach (var item in includes.Items)
          Console.WriteLine($"{item.Value}: {includes.Presenter(item.Value).Item2.Text}");
        return 0;
      }
      finally
      {
        shell.GetComponent<ShellThreading>().Dispatcher.Invoke("close", lifetime.Terminate);
      }
    }

    /// <summary>
    /// Components are searched for in the assemblies of the threading, filter scope, highlighter id
    /// and coverage tree types. A new settings store is given to the container.
    /// </summary>
    private static ComponentContainer Start(Lifetime lifetime) =>
      new ComponentContainer(lifetime, new[] {typeof(IThreading).Assembly, typeof(FilterScope).Assembly, typeof(JetBrains.dotCover.Ide.Core.Highlighting.HighlighterIds).Assembly,
        typeof(ICoverageTreeViewModel).Assembly}, new SettingsStore());
  }
}
