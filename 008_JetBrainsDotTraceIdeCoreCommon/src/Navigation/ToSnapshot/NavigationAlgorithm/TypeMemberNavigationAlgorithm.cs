/*
 * Finds snapshot functions for a declared element in two steps. The short name first picks
 * candidate nodes by name. Then only nodes whose function has the same type name and method name
 * are kept, and each becomes a navigation point.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application;
using JetBrains.Common.Util.SignatureTree;
using JetBrains.ReSharper.Psi;

namespace JetBrains.DotTrace.Ide.Core.Common.Navigation.ToSnapshot.NavigationAlgorithm
{
  /// <summary>
  /// Searches the snapshot for the member's short name and keeps the functions of its containing
  /// type.
  /// </summary>
  [ShellComponent]
  public class TypeMemberNavigationAlgorithm : INavigationAlgorithm
  {
    public IEnumerable<string> GetSearchNames(IDeclaredElement declaredElement)
    {
      return new[] {declaredElement.ShortName};
    }

    public IEnumerable<NavigationPoint> GetMatchedNavigationPoints(IDeclaredElement declaredElement, IEnumerable<INamespaceTreeNode> nodes)
    {
      // Nodes without a function are skipped. Only names are compared, so every overload of that
      // name in the type matches.
      return nodes
        .Where(node => node.Function != null && node.Function.TypeName == declaredElement.ContainingTypeName && node.Function.MethodName == declaredElement.ShortName)
        .Select(node => new NavigationPoint(node.Function));
    }
  }
}
