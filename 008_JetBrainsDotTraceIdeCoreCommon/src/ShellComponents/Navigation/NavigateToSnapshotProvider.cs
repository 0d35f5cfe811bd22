/*
 * Adds snapshot entries to the navigate-from-here menu. CreateWorkflow takes the first declared
 * element in the data context and the namespace tree of the active snapshot, then asks the
 * navigation algorithm for search names. It walks every node of the tree, keeps those whose name
 * is among the search names, and lets the algorithm pick the matching functions. Each match
 * becomes a navigation that shows its function in the function viewer.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.Common.Util.SignatureTree;
using JetBrains.DotTrace.DataStructures;
using JetBrains.DotTrace.Ide.Core.Common.Actions.Navigation;
using JetBrains.DotTrace.Ide.Core.Common.Navigation.ToSnapshot.NavigationAlgorithm;
using JetBrains.DotTrace.Ide.Core.Common.SolutionComponents.Navigation;
using JetBrains.ReSharper.Feature.Services.Navigation.ContextNavigation;
using JetBrains.ReSharper.Psi;

namespace JetBrains.DotTrace.Ide.Core.Common.ShellComponents.Navigation
{
  /// <summary>
  /// Offers to show the declaration at the caret in the active snapshot, one navigation for each
  /// function of the snapshot that the declaration matches.
  /// </summary>
  [ShellComponent]
  public class NavigateToSnapshotProvider : INavigateFromHereProvider
  {
    private readonly INavigationAlgorithm myNavigationAlgorithm;

    public NavigateToSnapshotProvider(INavigationAlgorithm navigationAlgorithm)
    {
      myNavigationAlgorithm = navigationAlgorithm;
    }

    /// <summary>
    /// An iterator, so nothing is resolved until the result is enumerated. Without a declared
    /// element or an active snapshot tree it yields no navigations.
    /// </summary>
    public IEnumerable<ContextNavigation> CreateWorkflow(IDataContext dataContext)
    {
      var declaredElement = dataContext.GetData(PsiDataConstants.DECLARED_ELEMENTS)?.FirstOrDefault();
      var namespaceTree = dataContext.TryGetComponent<IActiveSnapshotComponentTracker>()?.Value?.TryGetData<ISnapshotNamespaceTree>();
      if (declaredElement == null || namespaceTree == null)
        yield break;

      // A set, so each node's name is looked up in constant time.
      var searchNames = myNavigationAlgorithm.GetSearchNames(declaredElement).ToHashSet();
      var candidates = Descendants(namespaceTree.Roots).Where(node => searchNames.Contains(node.Name));
      // Resolved once and shared by every navigation this call yields.
      var functionViewer = dataContext.GetComponent<FunctionViewer>();
      foreach (var point in myNavigationAlgorithm.GetMatchedNavigationPoints(declaredElement, candidates))
        yield return new ContextNavigation(LocateInSnapshotAction.Title, () => functionViewer.Show(point.Function));
    }

    /// <summary>
    /// Depth-first across all roots, with each node before its children.
    /// </summary>
    private static IEnumerable<INamespaceTreeNode> Descendants(IEnumerable<INamespaceTreeNode> nodes) =>
      nodes.SelectMany(node => new[] {node}.Concat(Descendants(node.Children)));
  }
}
