/*
 * Matches a code element to snapshot tree nodes: one method yields the names to search for, the
 * other the matching navigation points, and neither returns null.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Common.Util.SignatureTree;
using JetBrains.ReSharper.Psi;

namespace JetBrains.DotTrace.Ide.Core.Common.Navigation.ToSnapshot.NavigationAlgorithm
{
  public interface INavigationAlgorithm
  {
    [NotNull]
    IEnumerable<string> GetSearchNames(IDeclaredElement declaredElement);

    [NotNull]
    IEnumerable<NavigationPoint> GetMatchedNavigationPoints(IDeclaredElement declaredElement, IEnumerable<INamespaceTreeNode> nodes);
  }
}
