/*
 * Resolves a coverage tree node to its source file and opens that file in the editor; the tree
 * model is the only state, and the returned flag tells whether anything was opened.
 */
using System.Threading.Tasks;
using JetBrains.Application.UI.PopupLayout;
using JetBrains.dotCover.Interactive.Core.CoverageTree.Model.Interface;
using JetBrains.dotCover.Interactive.Core.SnapshotCore.WorkspacePresentation;
using JetBrains.dotCover.Workspace.Contract.CoverageTree;
using JetBrains.dotCover.Workspace.Snapshot;
using JetBrains.IDE;
using JetBrains.ReSharper.Psi;
using JetBrains.Util;

namespace JetBrains.dotCover.RiderPlugin.Backend.CoverageTree
{
  /// <summary>
  /// Opens the source file of a node of the tree.
  /// </summary>
  [SnapshotPresentationComponent]
  internal class CoverageTreeNavigationService : ICoverageTreeNavigationService
  {
    private readonly CoverageTreeModel myTree;

    public CoverageTreeNavigationService(CoverageTreeModel tree)
    {
      myTree = tree;
    }

    /// <summary>
    /// Completes synchronously. It returns false when the node id is unknown or the node has no
    /// source file, and true once the editor has been asked to open the file. The window context is
    /// not used.
    /// </summary>
    public Task<bool> TryLocateCoverageNodeInCodeAsync(CoverageNodeId nodeId, PopupWindowContextSource windowContext)
    {
      var sourceFile = myTree.GetNode(nodeId)?.SourceFile;
      if (sourceFile == null)
        return Task.FromResult(false);
      // Offset 0 opens the file at its start, not at the node's code.
      EditorNavigation.OpenAt(new ProjectFileTextRange(FileSystemPath.Parse(sourceFile), 0), true, TabOptions.Default);
      return Task.FromResult(true);
    }
  }
}
